using Crestron.SimplSharp;  
using Newtonsoft.Json;

namespace telbetia
{
    internal sealed class GroupParameters
    {
        private byte[] modulus;
        private byte[] generator;
        private int bitLength;

        public GroupParameters(byte[] modulus, byte[] generator, int bitLength)
        {
            this.SetModulus(modulus);
            this.SetGenerator(generator);
            this.SetBitLength(bitLength);
        }

        public byte[] GetModulus()
        {
            return modulus;
        }

        private void SetModulus(byte[] value)
        {
            modulus = value;
        }
        
        public byte[] GetGenerator()
        {
            return generator;
        }

        private void SetGenerator(byte[] value)
        {
            generator = value;
        }
        
        public int GetBitLength()
        {
            return bitLength;
        }

        private void SetBitLength(int value)
        {
            bitLength = value;
        }
    }
}
