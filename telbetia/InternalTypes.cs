/*
 * Holds the plain data shapes, record types and helpers that the rest of the library shares:
 * groups of field elements, fixed-size inline slot structs, DNS record classes with an NSEC type
 * bitmap, and a key derivation helper. KeyDerivation.DeriveKey first computes an HMAC of the
 * secret keyed by the salt. It then passes that result to Expand, which chains HMAC blocks until
 * the requested length is filled.
 */
using System;

namespace telbetia
{
    #region Internal-Structs

    internal struct RecordQuadSet
    {
        public FieldElement Primary;
        public FieldElement Secondary;
        public FieldElement Tertiary;
        public FieldElement Quaternary;
    }

    internal struct ExtendedPoint
    {
        public FieldElement X;
        public FieldElement Y;
        public FieldElement Z;
        public FieldElement T;
    }

    internal struct RecordTripleSet
    {
        public FieldElement Primary;
        public FieldElement Secondary;
        public FieldElement Tertiary;
    }

    /// <summary>
    /// The sixteen values of T are fields of the struct itself, so they live inline rather than in
    /// a separately allocated array.
    /// </summary>
    internal struct FixedSlots16<T>
    {
        public T Slot1;
        public T Slot2;
        public T Slot3;
        public T Slot4;
        public T Slot5;
        public T Slot6;
        public T Slot7;
        public T Slot8;
        public T Slot9;
        public T Slot10;
        public T Slot11;
        public T Slot12;
        public T Slot13;
        public T Slot14;
        public T Slot15;
        public T Slot16;
    }

    internal struct FixedSlots8<T>
    {
        public T Slot1;
        public T Slot2;
        public T Slot3;
        public T Slot4;
        public T Slot5;
        public T Slot6;
        public T Slot7;
        public T Slot8;
    }

    internal class DnsRecord
    {
        public byte[] Name;
        public RecordType Type;
        public ushort Class;
        public uint TimeToLive;

        /// <summary>
        /// Every new record starts with class 1 and a time to live of 120, and subclasses such as
        /// NsecRecord overwrite Type and Class after this constructor runs.
        /// </summary>
        public DnsRecord(byte[] name)
        {
            this.Name = name;
            this.Class = 1;
            this.TimeToLive = 120;
        }
    }

    internal sealed class NsecRecord : DnsRecord
    {
        public byte[] Bitmap;

        public NsecRecord(byte[] name, RecordType[] types)
            : base(name)
        {
            this.Type = RecordType.RR_NSEC;
            this.Class = 0x8001;
            // The bitmap's size depends on the largest type code, so a first pass finds it. With
            // null or empty types, highest stays 0 and the bitmap is a single zero byte.
            byte highest = 0;

            if (types != null)
            {
                foreach (var type in types)
                    highest = Math.Max(highest, (byte)type);
            }
            
            this.Bitmap = new byte[highest / 8 + 1];
            
            if (types != null)
            {
                // Each type sets one bit, filling each byte from its most significant bit. For A
                // (1) and RR_TXT (16), highest is 16, so the bitmap has 16 / 8 + 1 = 3 bytes:
                // 0x40, 0x00, 0x80.
                foreach (RecordType type in types)
                    this.Bitmap[(byte)type / 8] |= (byte)(1 << (7 - (byte)type % 8));
            }
        }
    }

    #endregion

    #region Internal-Enums

    internal enum RecordType : int
    {
        A = 1,
        RR_PTR = 12,
        RR_TXT = 16,
        IPv6Address = 28,
        Service = 33,
        RR_NSEC = 47,
        RR_OPT = 41,
        RR_ANY = 255
    }

    #endregion

    #region Internal-Classes

    internal static class KeyDerivation
    {
        public static byte[] ComputeHmac(byte[] key, byte[] data)
        {
            return Sha512Context.Hmac(key, data);
        }

        /// <summary>
        /// Each round computes the HMAC, under key, of the previous block, then info, then a
        /// one-byte counter starting at 1, and copies as much of that block as still fits into
        /// output.
        /// </summary>
        private static byte[] Expand(byte[] key, byte[] info, int length)
        {
            byte[] block = new byte[0];
            int remaining = length;
            int counter = 1;
            byte[] output = new byte[length];
            while (remaining > 0)
            {
                byte[] input = new byte[block.Length + info.Length + 1];
                Array.Copy(block, 0, input, 0, block.Length);
                Array.Copy(info, 0, input, block.Length, info.Length);
                input[input.Length - 1] = (byte)counter;
                block = Sha512Context.Hmac(key, input);
                Array.Copy(block, 0, output, length - remaining, Math.Min(block.Length, remaining));
                // On the last round remaining can fall below zero, which ends the loop. The copy
                // above has already taken only the bytes that were still needed.
                remaining -= block.Length;
                ++counter;
            }
            return output;
        }

        /// <summary>
        /// Extracts a key from the secret under the salt, then expands it with info to a fixed 32
        /// bytes.
        /// </summary>
        public static byte[] DeriveKey(byte[] salt, byte[] info, byte[] secret)
        {
            // The salt serves as the HMAC key and the secret as the message, so swapping these
            // arguments gives a different key.
            byte[] pseudoRandomKey = KeyDerivation.ComputeHmac(salt, secret);
            return KeyDerivation.Expand(pseudoRandomKey, info, 32);
        }
    }
    #endregion

    internal enum LicenceStatus
    {
        Valid = 0,
        LicenceInvalid = 1,
        BadApiKey = 2,
        InvalidProduct = 3,
        LicenceExpired = 4,
        LicenceRevoked = 5,
        NoContact = 6
    }

    internal struct KeyPair
    {
        public byte[] PrivateKey;
        public byte[] PublicKey;
    }

    internal interface ITransport
    {
        void SendAsync(byte[] data);
        bool IsConnected();
    }
}
