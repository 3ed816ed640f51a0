/*
 * Thin wrappers over Ed25519Core: Sign requires a 64-byte expanded private key before signing, and
 * DerivePublicKey expands a seed and returns only the 32-byte public key.
 */
using System;

namespace telbetia
{
    static class Ed25519Helper
    {
        public static readonly int PublicKeyLength = 32;
        public static readonly int SignatureLength = 64;
        public static readonly int PrivateKeyLength = 64;
        public static readonly int KeyLength = 32;
        public static readonly int SharedSecretLength = 32;

        public static byte[] Sign(byte[] message, byte[] privateKey)
        {
            byte[] signature = new byte[SignatureLength];
            if (privateKey.Length != PrivateKeyLength)
                throw new ArgumentException("Private key is not of correct length");

            Ed25519Core.Sign(signature, 0, message, 0, message.Length, privateKey, 0);
            return signature;
        }

        public static byte[] DerivePublicKey(byte[] seed)
        {
            byte[] publicKey = new byte[PublicKeyLength];
            byte[] expandedKey = new byte[PrivateKeyLength];
            // The expanded private key is computed as a by-product and discarded.
            Ed25519Core.KeyPairFromSeed(publicKey, 0, expandedKey, 0, seed, 0);
            return publicKey;
        }
    }
}
