using System;
#region Crestron Namespaces
using Crestron.SimplSharp;
#endregion

namespace telbetia
{
    internal static class Ed25519Core
    {
        public static void Sign(byte[] output, int outputOffset, byte[] message, int messageOffset, int messageLength, byte[] key, int keyOffset)
        {
            var signContext = new Sha512Context();
            signContext.Update(key, keyOffset, 32);
            var expandedKey = signContext.Finish();
            ScalarOperations.Clamp(expandedKey, 0);

            signContext.Init();
            signContext.Update(expandedKey, 32, 32);
            signContext.Update(message, messageOffset, messageLength);

            var nonce = signContext.Finish();
            ScalarOperations.Reduce(nonce);
            ExtendedPoint noncePoint;
            Edwards25519.ScalarMultBase(out noncePoint, nonce, 0);
            Edwards25519.Encode(output, outputOffset, ref noncePoint);
            signContext.Init();
            signContext.Update(output, outputOffset, 32);
            signContext.Update(key, keyOffset + 32, 32);
            signContext.Update(message, messageOffset, messageLength);
            var challenge = signContext.Finish();
            ScalarOperations.Reduce(challenge);
            var s = new byte[32];
            Array.Copy(output, outputOffset + 32, s, 0, 32);
            ScalarOperations.MulAdd(s, challenge, expandedKey, nonce);
            Array.Copy(s, 0, output, outputOffset + 32, 32);
            SecureWipe.Clear(s);
        }

        public static void KeyPairFromSeed(byte[] output, int outputOffset, byte[] keyBuffer, int keyOffset, byte[] seed, int seedOffset)
        {
            Array.Copy(seed, seedOffset, keyBuffer, keyOffset, 32);
            ExtendedPoint publicPoint;
            var expandedKey = Sha512Context.Hash(keyBuffer, keyOffset, 32);
            ScalarOperations.Clamp(expandedKey, 0);
            Edwards25519.ScalarMultBase(out publicPoint, expandedKey, 0);
            Edwards25519.Encode(output, outputOffset, ref publicPoint);
            for (var i = 0; i < 32; ++i)
            {
                keyBuffer[keyOffset + 32 + i] = output[outputOffset + i];
            }
            SecureWipe.Clear(expandedKey);
        }
    }
}
