using Crestron.SimplSharp;  
using Newtonsoft.Json;

namespace telbetia
{
    internal sealed class SessionKeys
    {
        private byte[] publicKey;
        private byte[] peerKey;
        private int flags;

        public SessionKeys(byte[] publicKey, byte[] peerKey, int flags)
        {
            this.SetPublicKey(publicKey);
            this.SetPeerKey(peerKey);
            this.SetFlags(flags);
        }

        public byte[] GetPublicKey()
        {
            return publicKey;
        }

        private void SetPublicKey(byte[] value)
        {
            publicKey = value;
        }
        
        public byte[] GetPeerKey()
        {
            return peerKey;
        }

        private void SetPeerKey(byte[] value)
        {
            peerKey = value;
        }
        
        public int GetFlags()
        {
            return flags;
        }

        private void SetFlags(int value)
        {
            flags = value;
        }
    }
}
