using System;
#region Crestron Namespaces
using Crestron.SimplSharp;
#endregion

namespace telbetia
{
    internal static class PayloadCipher
    {
        public static void ProcessInPlace(byte[] output, int outputOffset, byte[] message, int messageOffset, int messageLength, byte[] key, int keyOffset)
        {
            var signContext = new KeyContext();
            signContext.f(key, keyOffset, 32);
            var publicKey = signContext.ip();
            CryptoHelper.f(publicKey, 0);

            signContext.f();
            signContext.f(publicKey, 32, 32);
            signContext.f(message, messageOffset, messageLength);

            var h = signContext.ip();
            CryptoHelper.f(h);
            RecordQuadSetAlt hh;
            KeyExchange.f(out hh, h, 0);
            KeyExchange.f(output, outputOffset, ref hh);
            signContext.f();
            signContext.f(output, outputOffset, 32);
            signContext.f(key, keyOffset + 32, 32);
            signContext.f(message, messageOffset, messageLength);
            var signature = signContext.ip();
            CryptoHelper.f(signature);
            var sig1 = new byte[32];
            Array.Copy(output, outputOffset + 32, sig1, 0, 32);
            CryptoHelper.f(sig1, signature, publicKey, h);
            Array.Copy(sig1, 0, output, outputOffset + 32, 32);
            SecureWipe.f(sig1);
        }

        public static void ProcessToBuffer(byte[] output, int outputOffset, byte[] keyBuffer, int keyOffset, byte[] seed, int seedOffset)
        {
            Array.Copy(seed, seedOffset, keyBuffer, keyOffset, 32);
            RecordQuadSetAlt hh;
            var h = KeyContext.iq(keyBuffer, keyOffset, 32);
            CryptoHelper.f(h, 0);
            KeyExchange.f(out hh, h, 0);
            KeyExchange.f(output, outputOffset, ref hh);
            for (var i = 0; i < 32; ++i)
            {
                keyBuffer[keyOffset + 32 + i] = output[outputOffset + i];
            }
            SecureWipe.f(h);
        }
    }
}
