using System;

namespace telbetia
{
    internal class CryptoSession
    {
        protected readonly SessionKeys group;

        public CryptoSession()
        {
            group = DefaultGroup;
        }

        public static readonly SessionKeys DefaultGroup = new SessionKeys(HexEncoder.HexStringToByteArray(""), HexEncoder.HexStringToByteArray("05"), 3072);

        Guid _deviceId;
        public Guid GetSessionId()
        {
            return _deviceId;
        }
        public void SetSessionId(Guid id)
        {
            _deviceId = id;
        }

        byte[] _homePodData;
        public byte[] GetKey()
        {
            return _homePodData;
        }
        public void SetKey(byte[] data)
        {
            _homePodData = data;
        }

        internal byte[] DeriveSecret(byte[] hash)
        {
            var agreement = new ModularNumber(group.GetPeerKey());
            var agreed = new ModularNumber(hash);
            var encryptedPairingKey = new ModularNumber(group.GetPublicKey());

            var sharedSecret = agreement.ModPow(agreed, encryptedPairingKey);
            return sharedSecret.ToByteArray();
        }

        public byte[] Encrypt(byte[] irk, byte[] data)
        {
            return AeadCipher.Encrypt(GetKey(), null, irk, data);
        }

        public byte[] Decrypt(byte[] irk, byte[] data)
        {
            return AeadCipher.Decrypt(GetKey(), null, irk, data);
        }
    }
}
