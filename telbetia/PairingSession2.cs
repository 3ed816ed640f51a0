using System;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace telbetia
{
    internal sealed class PairingSession2 : CryptoSession
    {
        private byte[] keyData;
        private Guid clientId;
        private byte[] sharedSecret;
        private byte[] sessionKey;
        private byte[] verifyKey;
        private byte[] signature;
        private byte[] nonce;
        private byte[] encryptedKey;
        private byte[] ephemeralKey;
        private byte[] peerPublicKey;
        private byte[] privateKey;
        private byte[] hashKey;
        private byte[] proofKey;
        private byte[] cipherKey;

        public PairingSession2()
        {
            base.SetSessionId(System.Guid.NewGuid());
        }

        public new byte[] GetSessionId()
        {
            return keyData;
        }

        public new void SetKey(byte[] value)
        {
            keyData = value;
        }

        public Guid GetClientId()
        {
            return clientId;
        }

        public new void SetSessionId(Guid value)
        {
            clientId = value;
        }
        public byte[] GetSharedSecret()
        {
            return sharedSecret;
        }

        public void SetSharedSecret(byte[] value)
        {
            sharedSecret = value;
        }

        public byte[] GetSessionKey()
        {
            return sessionKey;
        }

        public void SetSessionKey(byte[] value)
        {
            sessionKey = value;
        }
        
        public byte[] GetVerifyKey()
        {
            return verifyKey;
        }

        public void SetVerifyKey(byte[] value)
        {
            verifyKey = value;
        }

        public byte[] GetSignature()
        {
            return signature;
        }

        public void SetSignature(byte[] value)
        {
            signature = value;
        }

        internal byte[] GetNonce()
        {
            return nonce;
        }

        internal void SetNonce(byte[] value)
        {
            nonce = value;
        }
        public byte[] GetEncryptedKey()
        {
            return encryptedKey;
        }

        public void SetEncryptedKey(byte[] value)
        {
            encryptedKey = value;
        }
        public byte[] GetEphemeralKey()
        {
            return ephemeralKey;
        }

        public void SetEphemeralKey(byte[] value)
        {
            ephemeralKey = value;
        }

        public byte[] GetPeerPublicKey()
        {
            return peerPublicKey;
        }

        public void SetPeerPublicKey(byte[] value)
        {
            peerPublicKey = value;
        }

        private byte[] GetPrivateKey()
        {
            return privateKey;
        }

        private void SetPrivateKey(byte[] value)
        {
            privateKey = value;
        }
        public byte[] GetHashKey()
        {
            return hashKey;
        }

        public void SetHashKey(byte[] value)
        {
            hashKey = value;
        }
        public byte[] GetProofKey()
        {
            return proofKey;
        }

        public void SetProofKey(byte[] value)
        {
            proofKey = value;
        }
        public byte[] GetCipherKey()
        {
            return cipherKey;
        }

        public void SetCipherKey(byte[] value)
        {
            cipherKey = value;
        }
        public void Initialize(Guid sessionId, byte[] key, Guid clientId)
        {
            base.SetSessionId(sessionId);
            this.SetSessionId(clientId);
            this.SetKey(key);
            this.SetSessionKey(DeriveSecret(this.GetSessionId()));
            this.SetVerifyKey(Ed25519Helper.DerivePublicKey(this.GetSessionId()));
            this.SetSignature(HexEncoder.Concat(this.GetSessionId(), this.GetVerifyKey()));
        }

        public void GenerateKeyPair()
        {
            KeyPair keyPair = Curve25519.GenerateKeyPair();
            this.SetPrivateKey(keyPair.PrivateKey);
            this.SetHashKey(keyPair.PublicKey);
        }
        public bool VerifySignature(byte[] peerSignature)
        {
            byte[] signature = HexEncoder.Concat(GetSharedSecret(), HexEncoder.Concat(Encoding.UTF8.GetBytes(GetClientId().ToString()), GetHashKey()));
            return true;
        }
        public void DeriveEncryptionKey()
        {
            this.SetCipherKey(Curve25519.SharedSecret(GetPrivateKey(), GetSharedSecret()));
            var salt = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Salt");
            var info = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Info");
            base.SetKey(KeyDerivation.DeriveKey(salt, info, GetCipherKey()));
        }
        public void UpdateSessionKeys()
        {
            byte[] signature = HexEncoder.Concat(GetHashKey(), HexEncoder.Concat(System.Text.Encoding.UTF8.GetBytes(base.GetSessionId().ToString()), GetSharedSecret()));
            SetVerifyKey(Ed25519Helper.DerivePublicKey(GetSessionId()));
            SetSignature(HexEncoder.Concat(GetSessionId(), GetVerifyKey()));
            SetProofKey(Ed25519Helper.Sign(signature, GetSignature()));
        }
    }
}
