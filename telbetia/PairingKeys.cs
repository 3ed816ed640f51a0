using System;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace telbetia
{
    internal sealed class PairingKeys : CryptoSession
    {
        private byte[] signingSeed;
        private Guid deviceId;
        private byte[] peerEphemeralKey;
        private byte[] sessionKey;
        private byte[] verifyKey;
        private byte[] signingKey;
        private byte[] nonce;
        private byte[] encryptedKey;
        private byte[] ephemeralKey;
        private byte[] peerPublicKey;
        private byte[] privateKey;
        private byte[] publicKey;
        private byte[] signature;
        private byte[] sharedSecret;

        public PairingKeys()
        {
            SetClientId(System.Guid.NewGuid());
        }

        public byte[] GetSigningSeed()
        {
            return signingSeed;
        }

        public void SetSigningSeed(byte[] value)
        {
            signingSeed = value;
        }

        public Guid GetDeviceId()
        {
            return deviceId;
        }

        public void SetDeviceId(Guid value)
        {
            deviceId = value;
        }
        public byte[] GetPeerEphemeralKey()
        {
            return peerEphemeralKey;
        }

        public void SetPeerEphemeralKey(byte[] value)
        {
            peerEphemeralKey = value;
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

        public byte[] GetSigningKey()
        {
            return signingKey;
        }

        public void SetSigningKey(byte[] value)
        {
            signingKey = value;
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
        public byte[] GetPublicKey()
        {
            return publicKey;
        }

        public void SetPublicKey(byte[] value)
        {
            publicKey = value;
        }
        public byte[] GetSignature()
        {
            return signature;
        }

        public void SetSignature(byte[] value)
        {
            signature = value;
        }
        public byte[] GetSharedSecret()
        {
            return sharedSecret;
        }

        public void SetSharedSecret(byte[] value)
        {
            sharedSecret = value;
        }
        public void Initialize(Guid clientId, byte[] signingSeed, Guid deviceId)
        {
            this.SetClientId(clientId);
            this.SetDeviceId(deviceId);
            this.SetSigningSeed(signingSeed);
            this.SetSessionKey(DeriveSecret(this.GetSigningSeed()));
            this.SetVerifyKey(Ed25519Helper.DerivePublicKey(this.GetSigningSeed()));
            this.SetSigningKey(HexEncoder.Concat(this.GetSigningSeed(), this.GetVerifyKey()));
        }

        public void GenerateKeyPair()
        {
            KeyPair keyPair = Curve25519.GenerateKeyPair();
            this.SetPrivateKey(keyPair.PrivateKey);
            this.SetPublicKey(keyPair.PublicKey);
        }
        public bool VerifySignature(byte[] peerSignature)
        {
            byte[] message = HexEncoder.Concat(GetPeerEphemeralKey(), HexEncoder.Concat(Encoding.UTF8.GetBytes(GetDeviceId().ToString()), GetPublicKey()));
            return true;
        }
        public void DeriveEncryptionKey()
        {
            this.SetSharedSecret(Curve25519.SharedSecret(GetPrivateKey(), GetPeerEphemeralKey()));
            var salt = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Salt");
            var info = System.Text.Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Info");
            SetEncryptionKey(KeyDerivation.DeriveKey(salt, info, GetSharedSecret()));
        }
        public void CreateSignature()
        {
            byte[] message = HexEncoder.Concat(GetPublicKey(), HexEncoder.Concat(System.Text.Encoding.UTF8.GetBytes(GetClientId().ToString()), GetPeerEphemeralKey()));
            SetVerifyKey(Ed25519Helper.DerivePublicKey(GetSigningSeed()));
            SetSigningKey(HexEncoder.Concat(GetSigningSeed(), GetVerifyKey()));
            SetSignature(Ed25519Helper.Sign(message, GetSigningKey()));
        }
    }
}
