using System;

namespace telbetia
{
    internal class CryptoSession
    {
        protected readonly GroupParameters group;

        public CryptoSession()
        {
            group = DefaultGroup;
        }

        public static readonly GroupParameters DefaultGroup = new GroupParameters(HexEncoder.HexStringToByteArray(""), HexEncoder.HexStringToByteArray("05"), 3072);

        Guid _clientId;
        public Guid GetClientId()
        {
            return _clientId;
        }
        public void SetClientId(Guid id)
        {
            _clientId = id;
        }

        byte[] _encryptionKey;
        public byte[] GetEncryptionKey()
        {
            return _encryptionKey;
        }
        public void SetEncryptionKey(byte[] key)
        {
            _encryptionKey = key;
        }

        internal byte[] DeriveSecret(byte[] hash)
        {
            var generator = new ModularNumber(group.GetGenerator());
            var exponent = new ModularNumber(hash);
            var modulus = new ModularNumber(group.GetModulus());

            var sharedSecret = generator.ModPow(exponent, modulus);
            return sharedSecret.ToByteArray();
        }

        public byte[] Encrypt(byte[] data, byte[] nonce)
        {
            return AeadCipher.Encrypt(GetEncryptionKey(), null, data, nonce);
        }

        public byte[] Decrypt(byte[] data, byte[] nonce)
        {
            return AeadCipher.Decrypt(GetEncryptionKey(), null, data, nonce);
        }
    }
}
