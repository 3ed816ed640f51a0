using System;
using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

namespace telbetia
{
    /// <summary>
    /// SHA-512: Init starts, Update adds, Finish finishes; Hash hashes in one go and Hmac is
    /// HMAC-SHA512.
    /// </summary>
    internal sealed class Sha512Context
    {
        IncrementalHash hash;

        public Sha512Context()
        {
            Init();
        }

        public void Init()
        {
            hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        }

        public void Update(byte[] data, int offset, int length)
        {
            hash.AppendData(data, offset, length);
        }

        public byte[] Finish()
        {
            return hash.GetHashAndReset();
        }

        public static byte[] Hash(byte[] data, int offset, int length)
        {
            return SHA512.HashData(new ReadOnlySpan<byte>(data, offset, length));
        }

        public static byte[] Hmac(byte[] key, byte[] data)
        {
            return HMACSHA512.HashData(key, data);
        }
    }

    /// <summary>
    /// Edwards25519 field and group arithmetic on BigInteger; a point is held in extended
    /// coordinates X, Y, Z, T, each a 10-limb field element.
    /// </summary>
    internal static class Edwards25519
    {
        internal static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        internal static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        static readonly BigInteger D = Mod(-121665 * Inverse(121666));
        static readonly BigInteger[] Base = BasePoint();

        internal static BigInteger Mod(BigInteger value)
        {
            var r = value % P;
            return r.Sign < 0 ? r + P : r;
        }

        static BigInteger Inverse(BigInteger value)
        {
            return BigInteger.ModPow(value, P - 2, P);
        }

        static BigInteger[] BasePoint()
        {
            var y = Mod(4 * Inverse(5));
            var xx = Mod((y * y - 1) * Inverse(D * y * y + 1));
            var x = BigInteger.ModPow(xx, (P + 3) / 8, P);
            if (Mod(x * x - xx) != 0)
                x = Mod(x * BigInteger.ModPow(2, (P - 1) / 4, P));
            if (!x.IsEven)
                x = P - x;
            return new[] { x, y, BigInteger.One, Mod(x * y) };
        }

        static BigInteger[] Add(BigInteger[] a, BigInteger[] b)
        {
            var A = Mod((a[1] - a[0]) * (b[1] - b[0]));
            var B = Mod((a[1] + a[0]) * (b[1] + b[0]));
            var C = Mod(a[3] * 2 * D * b[3]);
            var E = Mod(a[2] * 2 * b[2]);
            BigInteger e = B - A, f = E - C, g = E + C, h = B + A;
            return new[] { Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h) };
        }

        // point = scalar (32 bytes little-endian at offset) times the base point
        public static void ScalarMultBase(out ExtendedPoint point, byte[] scalar, int offset)
        {
            var k = new BigInteger(new ReadOnlySpan<byte>(scalar, offset, 32), true);
            var result = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            var addend = Base;
            for (; k > 0; k >>= 1)
            {
                if (!k.IsEven)
                    result = Add(result, addend);
                addend = Add(addend, addend);
            }
            point = new ExtendedPoint { X = ToLimbs(result[0]), Y = ToLimbs(result[1]), Z = ToLimbs(result[2]), T = ToLimbs(result[3]) };
        }

        // The 32-byte encoding: y with the sign of x in the top bit
        public static void Encode(byte[] output, int offset, ref ExtendedPoint point)
        {
            var zInverse = Inverse(FromLimbs(point.Z));
            var x = Mod(FromLimbs(point.X) * zInverse);
            var y = Mod(FromLimbs(point.Y) * zInverse);
            var encoded = ScalarOperations.ToBytes(y);
            encoded[31] |= (byte)(x.IsEven ? 0 : 0x80);
            Array.Copy(encoded, 0, output, offset, 32);
        }

        static FieldElement ToLimbs(BigInteger value)
        {
            var limbs = new int[10];
            for (var i = 0; i < 10; i++)
            {
                var bits = i % 2 == 0 ? 26 : 25;
                limbs[i] = (int)(value & ((BigInteger.One << bits) - 1));
                value >>= bits;
            }
            return new FieldElement(limbs);
        }

        static BigInteger FromLimbs(FieldElement set)
        {
            var limbs = new[] { set.Value1, set.Value2, set.Value3, set.Value4, set.Value5, set.Value6, set.Value7, set.Value8, set.Value9, set.Value10 };
            var value = BigInteger.Zero;
            for (var i = 9; i >= 0; i--)
                value = (value << (i % 2 == 0 ? 26 : 25)) + limbs[i];
            return value;
        }
    }

    /// <summary>
    /// Ed25519 scalar helpers: Clamp clamps, Reduce reduces a 64-byte value mod L into its
    /// first 32 bytes, MulAdd sets s = (a * b + c) mod L.
    /// </summary>
    internal static class ScalarOperations
    {
        public static void Clamp(byte[] s, int offset)
        {
            s[offset] &= 248;
            s[offset + 31] &= 127;
            s[offset + 31] |= 64;
        }

        public static void Reduce(byte[] s)
        {
            var reduced = ToBytes(new BigInteger(s, true) % Edwards25519.L);
            Array.Clear(s, 0, s.Length);
            Array.Copy(reduced, s, 32);
        }

        public static void MulAdd(byte[] s, byte[] a, byte[] b, byte[] c)
        {
            var result = (Scalar(a) * Scalar(b) + Scalar(c)) % Edwards25519.L;
            Array.Copy(ToBytes(result), s, 32);
        }

        static BigInteger Scalar(byte[] value)
        {
            return new BigInteger(new ReadOnlySpan<byte>(value, 0, 32), true);
        }

        internal static byte[] ToBytes(BigInteger value)
        {
            var bytes = new byte[32];
            value.TryWriteBytes(bytes, out _, true);
            return bytes;
        }
    }

    internal static class SecureWipe
    {
        public static void Clear(byte[] data)
        {
            Array.Clear(data, 0, data.Length);
        }
    }

    /// <summary>
    /// X25519 key agreement: GenerateKeyPair makes a key pair, SharedSecret(private, peer) the
    /// shared secret.
    /// </summary>
    internal static class Curve25519
    {
        static readonly SecureRandom Random = new SecureRandom();

        public static KeyPair GenerateKeyPair()
        {
            var pair = new KeyPair { PrivateKey = new byte[X25519.ScalarSize], PublicKey = new byte[X25519.PointSize] };
            X25519.GeneratePrivateKey(Random, pair.PrivateKey);
            X25519.ScalarMultBase(pair.PrivateKey, 0, pair.PublicKey, 0);
            return pair;
        }

        public static byte[] SharedSecret(byte[] privateKey, byte[] peerPublicKey)
        {
            var secret = new byte[X25519.PointSize];
            if (!X25519.CalculateAgreement(privateKey, 0, peerPublicKey, 0, secret, 0))
                throw new CryptographicException("X25519 agreement failed");
            return secret;
        }
    }

    internal static class HexEncoder
    {
        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public static string ToHex(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static byte[] Concat(byte[] first, byte[] second)
        {
            var joined = new byte[first.Length + second.Length];
            Array.Copy(first, joined, first.Length);
            Array.Copy(second, 0, joined, first.Length, second.Length);
            return joined;
        }
    }

    /// <summary>
    /// ChaCha20-Poly1305 with the 16-byte tag after the ciphertext; a nonce shorter than 12 bytes
    /// is padded with leading zeros.
    /// </summary>
    internal static class AeadCipher
    {
        public static byte[] Encrypt(byte[] key, byte[] aad, byte[] data, byte[] nonce)
        {
            var output = new byte[data.Length + 16];
            using (var cipher = new ChaCha20Poly1305(key))
                cipher.Encrypt(Pad(nonce), data, new Span<byte>(output, 0, data.Length), new Span<byte>(output, data.Length, 16), aad);
            return output;
        }

        public static byte[] Decrypt(byte[] key, byte[] aad, byte[] data, byte[] nonce)
        {
            var output = new byte[data.Length - 16];
            using (var cipher = new ChaCha20Poly1305(key))
                cipher.Decrypt(Pad(nonce), new ReadOnlySpan<byte>(data, 0, output.Length), new ReadOnlySpan<byte>(data, output.Length, 16), output, aad);
            return output;
        }

        static byte[] Pad(byte[] nonce)
        {
            var padded = new byte[12];
            Array.Copy(nonce, 0, padded, 12 - nonce.Length, nonce.Length);
            return padded;
        }
    }

    /// <summary>
    /// Unsigned big-endian integer.
    /// </summary>
    internal sealed class ModularNumber
    {
        readonly BigInteger value;

        public ModularNumber(byte[] bigEndian)
        {
            value = new BigInteger(bigEndian, true, true);
        }

        ModularNumber(BigInteger value)
        {
            this.value = value;
        }

        public ModularNumber ModPow(ModularNumber exponent, ModularNumber modulus)
        {
            return new ModularNumber(BigInteger.ModPow(value, exponent.value, modulus.value));
        }

        public byte[] ToByteArray()
        {
            return value.ToByteArray(true, true);
        }
    }
}
