/*
 * Converts between byte arrays in the OPACK tagged binary format and .NET values: booleans,
 * integers, floats, Guids, strings, byte arrays, lists and string-keyed dictionaries. Decode walks
 * the buffer with one position cursor shared by reference. DecodeValue reads a tag byte, then its
 * payload, and recurses for collections. A references list gathers decoded values so later pointer
 * tags can be resolved to them. Encode first sizes the whole output with Length, allocates exactly
 * that many bytes, then writes them with EncodeValue, so the two must pick the same tag and
 * payload size for every value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace telbetia
{
    internal static class OpackSerializer
    {
        // Deserializer

        enum OpackType : int
        {
            // 0x00 is reserved and should always result in an error to avoid accidents with null bytes blowing
            // right on by you.
            Invalid = 0,

            /// <summary>
            /// False, Terminator and Null take the following values implicitly: 0x02, 0x03 and
            /// 0x04.
            /// </summary>
            True = 0x01,
            False,
            Terminator,
            Null,

            // UUID4 is read as a GUID
            UUID4 = 0x05,
            AbsMachTime,

            // -1
            Minus1 = 0x07,

            // These bytes are 0x08, 0x09 ... 0x2f to represent values 0 through 39
            // decimal (relative to [byte - 8] as the value)
            Integer0 = 0x08,
            /// <summary>
            /// 0x2f - 0x08 = 39, so this range covers exactly the 40 values 0 through 39.
            /// </summary>
            Integer39 = 0x2f,

            // The remainder are other integral types, followed by little-endian data
            Int8Bit = 0x30,
            Int16Bit = 0x31,
            Int32Bit = 0x32,
            Int64Bit = 0x33,
            Int128Bit = 0x34,
            
            Float32 = 0x35,
            Float64 = 0x36,

            // These strings include the number of bytes relative to 0x40
            String0 = 0x40,
            /// <summary>
            /// Inclusive upper bound: tags 0x40 to 0x60 give byte lengths 0 to 32, so 0x45 is a
            /// 5-byte UTF-8 string.
            /// </summary>
            String32 = 0x60,

            // Or instead, we are given a 1 to 4 byte little-endian length
            StringLen1 = 0x61,
            StringLen2 = 0x62,
            StringLen3 = 0x63,
            StringLen4 = 0x64,

            // A string ended by the Terminator byte
            StringTerm = 0x6f,

            // These raw strings include the number of bytes relative to 0x70
            Raw0 = 0x70,
            /// <summary>
            /// Tags 0x70 to 0x90 give raw lengths 0 to 32; from 0x91 the length is spelled out in
            /// the following bytes.
            /// </summary>
            Raw32 = 0x90,

            // Or instead, we are given a 1, 2, 4 or 8 byte little-endian length
            RawLen1Byte = 0x91,
            RawLen2Bytes = 0x92,
            RawLen4Bytes = 0x93,
            RawLen8Bytes = 0x94,

            // Pointer to an existing (already known) value in the payload, index relative to 0xa0
            Pointer0 = 0xa0,
            /// <summary>
            /// 0xc0 - 0xa0 = 32, so the top tag of this range carries index 32.
            /// </summary>
            Pointer16 = 0xc0,

            // These say "This one is a pointer" and give the index in the following 1..4 big-endian bytes
            PointerLen1 = 0xc1,
            PointerLen2 = 0xc2,
            PointerLen3 = 0xc3,
            PointerLen4 = 0xc4,

            // The _low_ 4 bits represent the element count (between 0 and 15, has no terminator if not 15)
            Array = 0xd0,
            // The _low_ 4 bits represent the element count (between 0 and 15, has no terminator if not 15)
            Dictionary = 0xe0,
        };
        // Items of type 'Array' and 'Dictionary' are followed by items until you counted the low nibble's number,
        // unless the number is 0xf - that indictes the Terminator must be present to end the list/dict
        // NOTE: Dictionary items are are always Key, Val! Only an even number of items


        // Turn the bytes coming in into one or more object objects in a tree
        public static object Decode(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("The OPACK cannot be null");
            }

            OpackType type;
            // Cursor passed by reference through every recursive DecodeValue call; each call
            // leaves it just past the bytes it consumed.
            int position = 0;

            // Created fresh on each Decode call, so pointer indexes can only refer to values
            // decoded earlier in the same buffer.
            List<object> references = new List<object>();

            // Only the first top-level value is decoded. Bytes after it are not read, and its out
            // type is discarded.
            return DecodeValue(data, ref position, out type, references);
        }

        //***************************************************************************************

        static object DecodeValue(byte[] data, ref int position, out OpackType type, List<object> references)
        {
            // Guards only the read of the tag byte; each branch then checks its own payload bounds
            // with RequireBytes.
            if (position >= data.Length)
            {
                throw new IndexOutOfRangeException();
            }
            // The tag is consumed before branching and reported through type, so collection
            // callers can tell a Terminator from Null and a pointer index from a plain int.
            type = (OpackType)data[position++];

            if (type == OpackType.Invalid)
            {
                throw new OpackException((byte)type, "0x00 is reserved and should not be encountered");
            }
     
            if (type == OpackType.True)
            {
                return true;
            }
            else if (type == OpackType.False)
            {
                return false;
            }
            else if (type == OpackType.Terminator)
            {
                // Terminator decodes to null, just like Null. Callers tell them apart only by the
                // out type, which is how an array or dictionary with count 0xf knows to stop.
                return null;
            }
            else if (type == OpackType.Null)
            {
                return null;
            }
            else if (type == OpackType.UUID4)
            {
                RequireBytes(data, position, 16);

                byte[] guidBytes = new byte[16];

                Array.Copy(data, position, guidBytes, 0, 16);
                // The Guid(byte[]) constructor uses .NET's Guid byte layout, so its first three
                // fields are read little-endian from these 16 bytes.
                Guid guid = new Guid(guidBytes);

                position += 16;

                return guid;
            }
            else if (type == OpackType.Minus1)
            {
                return -1;
            }
            else if (OpackType.Integer0 <= type && type <= OpackType.Integer39)
            {
                // Tag 0x08 gives 0 and 0x2f gives 39; for example, 0x0d decodes to 5.
                return (int)type - (int)OpackType.Integer0;
            }
            else if (type == OpackType.Int8Bit)
            {
                RequireBytes(data, position, 1);

                // Unsigned: a payload of 0xff decodes to 255, not -1.
                return (int)data[position++];
            }
            else if (type == OpackType.Int16Bit)
            {
                RequireBytes(data, position, 2);

                byte b0 = data[position++], b1 = data[position++];

                // Little-endian: bytes 0x34 0x12 give 0x1234 = 4660.
                return b0 + (b1 << 8);
            }
            else if (type == OpackType.Int32Bit)
            {
                RequireBytes(data, position, 4);

                byte b0 = data[position++], b1 = data[position++], b2 = data[position++], b3 = data[position++];

                // b3 << 24 is computed as an int, so a top byte of 0x80 or more yields a negative
                // int.
                return b0 + (b1 << 8) + (b2 << 16) + (b3 << 24);
            }
            else if (type == OpackType.Int64Bit)
            {
                RequireBytes(data, position, 8);

                byte b0 = data[position++], 
                     b1 = data[position++], 
                     b2 = data[position++], 
                     b3 = data[position++],
                     b4 = data[position++],
                     b5 = data[position++],
                     b6 = data[position++],
                     b7 = data[position++];

                // Returned as a boxed ulong rather than int, so callers receive a different type
                // than for the 8, 16 and 32-bit forms.
                return ((ulong)b1 << 8) | b0 
                             | ((ulong)b2 << 16)
                             | ((ulong)b3 << 24)
                             | ((ulong)b4 << 32)
                             | ((ulong)b5 << 40)
                             | ((ulong)b6 << 48)
                             | ((ulong)b7 << 56);
            }
            else if (type == OpackType.Float32)
            {
                RequireBytes(data, position, 4);

                float single = BitConverter.ToSingle(data, position);

                position += 4;

                return single;
            }
            else if (type == OpackType.Float64)
            {
                RequireBytes(data, position, 8);

                double number = BitConverter.ToDouble(data, position);

                position += 8;
                
                return number;
            }
            else if (OpackType.String0 <= type && type <= OpackType.String32)
            {
                // The tag minus 0x40 is the byte count, so 0x40 is the empty string; the UTF-8
                // bytes follow the tag directly.
                int length = (int)type - (int)OpackType.String0;
                RequireBytes(data, position, length);
                string text = Encoding.UTF8.GetString(data, position, length);

                position += length;

                return text;
            }
            else if (type == OpackType.StringLen1)
            {
                RequireBytes(data, position, 1);
                // A single length byte allows 0 to 255 text bytes.
                int length = (int)data[position++];
                RequireBytes(data, position, length);
                string text = Encoding.UTF8.GetString(data, position, length);

                position += length;

                return text;
            }
            else if (type == OpackType.StringLen2)
            {
                RequireBytes(data, position, 2);
                byte b0 = data[position++], b1 = data[position++];

                // Little-endian length: bytes 0x2c 0x01 give 300.
                int length = b0 + (b1 << 8);
                RequireBytes(data, position, length);
                string text = Encoding.UTF8.GetString(data, position, length);

                position += length;

                return text;
            }
            else if (type == OpackType.StringLen3)
            {
                RequireBytes(data, position, 3);
                byte b0 = data[position++], 
                     b1 = data[position++], 
                     b2 = data[position++];

                // Three little-endian length bytes give up to 16,777,215 text bytes.
                int length = b0 + (b1 << 8) + (b2 << 16);
                RequireBytes(data, position, length);

                string text = Encoding.UTF8.GetString(data, position, length);

                position += length;

                return text;
            }
            else if (type == OpackType.StringLen4)
            {
                RequireBytes(data, position, 4);
                byte b0 = data[position++], 
                     b1 = data[position++], 
                     b2 = data[position++], 
                     b3 = data[position++];

                // A top byte of 0x80 or more makes this length negative, which RequireBytes then
                // rejects through its count < 0 test.
                int length = b0 + (b1 << 8) + (b2 << 16) + (b3 << 24);
                RequireBytes(data, position, length);

                string text = Encoding.UTF8.GetString(data, position, length);

                position += length;

                return text;
            }
            else if (type == OpackType.StringTerm)
            {
                // start marks the first text byte; count grows until the Terminator byte 0x03 is
                // found.
                int count = 0, start = position;

                while (position < data.Length && data[position] != (byte)OpackType.Terminator)
                {
                    position++;
                    count++;
                }

                if (position >= data.Length)
                {
                    throw new OpackException((byte)type, "String is missing its terminator");
                }

                // Steps over the terminator so the cursor lands on the next item; the terminator
                // is not part of the text.
                position++;

                string text = Encoding.UTF8.GetString(data, start, count);

                return text;
            }
            else if (OpackType.Raw0 <= type && type <= OpackType.Raw32)
            {
                // The tag minus 0x70 is the byte count, so 0x74 copies the next 4 bytes into a new
                // array.
                int length = (int)type - (int)OpackType.Raw0;
                RequireBytes(data, position, length);

                byte[] raw = new byte[length];

                Array.Copy(data, position, raw, 0, length);

                position += length;

                return raw;
            }
            else if (type == OpackType.RawLen1Byte)
            {
                // The explicit-length raw forms all go through RawFixed, passing only how many
                // length bytes follow the tag.
                return RawFixed(data, ref position, 1);
            }
            else if (type == OpackType.RawLen2Bytes)
            {
                return RawFixed(data, ref position, 2);
            }
            else if (type == OpackType.RawLen4Bytes)
            {
                return RawFixed(data, ref position, 4);
            }
            else if (type == OpackType.RawLen8Bytes)
            {
                return RawFixed(data, ref position, 8);
            }
            else if (OpackType.Pointer0 <= type && type <= OpackType.Pointer16)
            {
                // Pointer tags return the index, not the value it points to. An enclosing array or
                // dictionary resolves it against references, so a pointer at top level comes back
                // as a plain int.
                return (int)type - (int)OpackType.Pointer0;
            }
            else if (type == OpackType.PointerLen1)
            {
                RequireBytes(data, position, 1);
                return (int)data[position++];
            }
            else if (type == OpackType.PointerLen2)
            {
                RequireBytes(data, position, 2);
                // Pointer indexes are assembled big-endian, unlike the integer and length fields:
                // 0x01 0x02 gives 258.
                return (data[position++]<<8 
                      | data[position++]);
            }
            else if (type == OpackType.PointerLen3)
            {
                RequireBytes(data, position, 3);
                return (data[position++]<<16 
                      | data[position++]<<8 
                      | data[position++]);
                  
            }
            else if (type == OpackType.PointerLen4)
            {
                RequireBytes(data, position, 4);
                return (data[position++]<<24 
                      | data[position++]<<16 
                      | data[position++]<<8 
                      | data[position++]);
            }
            else if (((byte)type & (byte)OpackType.Array) == (byte)OpackType.Array)
            {
                // Full range: 0xd0-0xdf
            
                // Low nibble is count or 0xf
                List<object> list = new List<object>();


                // The low nibble is the item count, so 0xd3 reads exactly three items. With 0xdf,
                // remaining stays at 15 and never drops, so only a Terminator item ends the loop.
                int remaining = ((byte)type & 0xf);
                while (remaining > 0)
                {
                    if (remaining != 0xf) remaining--;

                    OpackType itemType;
                    object item = DecodeValue(data, ref position, out itemType, references);
                    
                    // A Terminator ends the list early even in a counted array, and it is never
                    // stored.
                    if (itemType == OpackType.Terminator)
                        return list;
                    else if (IsReferenceable(itemType))
                        references.Add(item);

                    if (IsPointer(itemType))
                    {
                        // An out-of-range index does not throw; a marker string carrying the index
                        // is stored in its place.
                        if ((int)item >= 0 && (int)item < references.Count)
                            list.Add(references[(int)item]);
                        else
                            list.Add("Bad Ptr = " + (int)item);
                    }
                    else
                    {
                        list.Add(item);
                    }
                }

                return list;
            }
            else if (((byte)type & (byte)OpackType.Dictionary) == (byte)OpackType.Dictionary)
            {
                // Full range: 0xe0-0xef
            
                // Low nibble is count or 0xf
                Dictionary<string, object> dictionary = new Dictionary<string, object>();

                // Same count rule as arrays: 0xe2 reads two key/value pairs, while 0xef reads
                // pairs until a Terminator appears where a key is expected.
                int remaining = ((byte)type & 0xf);
                while (remaining > 0)
                {
                    if (remaining != 0xf)
                        remaining--;

                    OpackType itemType;
                    object value, key = DecodeValue(data, ref position, out itemType, references);

                    if (itemType == OpackType.Terminator)
                        return dictionary;

                    // A pointer key is replaced by the referenced value. An out-of-range pointer
                    // key stays as its int index and becomes its decimal text below.
                    if (IsPointer(itemType) && (int)key >= 0 && (int)key < references.Count)
                        key = references[(int)key];

                    string keyText = key as string;

                    if (keyText == null)
                    {
                        // Non-string keys are turned into text with ToString, so integer key 5
                        // becomes "5". Only a null key, which comes from a Null tag, gets
                        // rejected.
                        keyText = key != null ? key.ToString() : null;
                    }

                    if (keyText == null)
                    {
                        throw new OpackException(0, string.Format("Expected a string for dictionary key, but it wasn't: {0}", itemType));
                    }

                    // The key is recorded before its value is decoded, so a pointer inside the
                    // value can already refer to it.
                    if (IsReferenceable(itemType))
                        references.Add(key);
                    value = DecodeValue(data, ref position, out itemType, references);

                    if (IsReferenceable(itemType))
                        references.Add(value);

                    if (IsPointer(itemType))
                    {
                        if ((int)value >= 0 && (int)value < references.Count)
                            dictionary.Add(keyText, references[(int)value]);
                        else
                            dictionary.Add(keyText, "Bad Ptr = " + (int)value);
                    }
                    else
                    {  
                        // Dictionary.Add throws ArgumentException on a repeated key, and that
                        // exception propagates out of Decode.
                        dictionary.Add(keyText, value);
                    }
                }

                return dictionary;
            }
            else
            {
                // Any tag with no branch above, such as 0x06, 0x34 or 0x37 to 0x3f, ends decoding
                // with an OpackException.
                throw new OpackException((byte)type, "Unhandled OPACK type = " + type);

            }
        }

        /// <summary>
        /// Reads a little-endian length lengthBytes wide, checks it against the bytes left, then
        /// copies that many bytes and moves position past both the length and the data.
        /// </summary>
        static byte[] RawFixed(byte[] data, ref int position, int lengthBytes)
        {
            // Read the little-endian length
            ulong length = 0;

            RequireBytes(data, position, lengthBytes);

            int index;
            for (index = 0; index < lengthBytes; index++)
                length |= ((ulong)data[position++] << (index * 8));

            // Compared as a ulong before any int cast, so an 8-byte length far beyond the buffer
            // is rejected here instead of being truncated.
            if (length > (ulong)(data.Length - position))
            {
                throw new OpackException(0, string.Format("Raw data length {0} exceeds the remaining {1} bytes", length, data.Length - position));                
            }

            byte[] raw = new byte[length];            
            Array.Copy(data, position, raw, 0, (int)length);
            position += (int)length;

            return raw;
        }

        // Ensure that count bytes remain in the data from position onwards
        static void RequireBytes(byte[] data, int position, int count)
        {
            // count < 0 catches lengths that went negative while being assembled. Subtracting
            // position, rather than adding count to it, keeps the comparison itself from
            // overflowing.
            if (count < 0 || count > data.Length - position)
            {
                throw new OpackException(0, string.Format("Length {0} exceeds the remaining {1} bytes", count, data.Length - position));
            }
        }

        // A type whose value is kept so that later pointers can refer to it
        static bool IsReferenceable(OpackType type)
        {
            // Values held wholly in the tag byte are not recorded, so reference indexes count only
            // values that carried a payload or were non-empty collections.
            switch (type)
            {
                // Reserved
                case OpackType.Invalid:

                // Booleans have no length; they're an implied value
                case OpackType.True:
                case OpackType.False:

                case OpackType.Null:
                case OpackType.Minus1:

                // Empty collections
                case OpackType.Array:
                // Only the exact tags 0xd0 and 0xe0 match here, so empty collections are skipped
                // while non-empty ones still fall through to true.
                case OpackType.Dictionary:
                    return false;

                default: break;
            }

            if (OpackType.Integer0 <= type && type <= OpackType.Integer39)
                return false;


            // You can't encode pointers to pointers
            if (OpackType.Pointer0 <= type && type <= OpackType.PointerLen4)
                return false;


            // Final
            return true;
        }

        /// <summary>
        /// Covers tags 0xa0 to 0xc4, the same span IsReferenceable excludes. The collection
        /// branches use it to decide when an item's int value is an index to resolve.
        /// </summary>
        static bool IsPointer(OpackType type)
        {
            if (OpackType.Pointer0 <= type && type <= OpackType.Pointer16)
                return true;

            if (type == OpackType.PointerLen1)
                return true;

            if (type == OpackType.PointerLen2)
                return true;

            if (type == OpackType.PointerLen3)
                return true;

            if (type == OpackType.PointerLen4)
                return true;

            return false;
        }

        //***************************************************************************************
        // Serializer

        public static byte[] Encode(object value)
        {
            // Serialize into a buffer with the OPACK format
            int length = Length(value);

            // Length must match byte for byte what EncodeValue writes. An undercount makes a write
            // run past the end of the buffer; an overcount leaves trailing zero bytes.
            byte[] buffer = new byte[length];
            int position = 0;

            EncodeValue(buffer, ref position, value);
            return buffer;
        }

        //***************************************************************************************

        static int Length(object value)
        {
            // Only the collection branches add into length; scalar branches return their size
            // directly.
            int length = 0;

            if (value is bool)
            {
                return 1;
            }
            else if (value is int)
            {
                int number = (int)value;
                // Values from -1 to 39 fit in the tag byte itself, matching EncodeValue's Minus1
                // and Integer0 forms.
                if (number >= -1 && number <= 39)
                {
                    return 1;
                }
                else if (number > 0)
                {
                    // Larger positive values cost a tag plus 1, 2, 4 or 8 payload bytes via
                    // Length(ulong); 300, for example, gives 3.
                    return Length((ulong)number);
                }
            }
            else if (value is long)
            {
                long number = (long)value;
                if (number >= -1 && number <= 39)
                {
                    return 1;
                }
                else if (number > 0)
                {
                    return Length((ulong)number);
                }
            }
            else if (value is ulong)
            {
                ulong number = (ulong)value;
                if (number <= 39)
                {
                    return 1;
                }
                else if (number > 0)
                {
                    return Length(number);
                }
            }
            else if (value is string)
            {
                string text = (value as string);
                int count = Encoding.UTF8.GetByteCount(text);
                // 0x60 - 0x40 = 32, so strings up to 32 UTF-8 bytes need only the tag byte. A
                // 33-byte string takes a tag, a length byte and the text: 35 bytes in all.
                if (count <= (int)OpackType.String32 - (int)OpackType.String0)
                {
                    return 1 + count;
                }
                else if (count < 0x100)
                {
                    // 0x61
                    return 2 + count;
                }
                else if (count < 0x10000)
                {
                    return 3 + count;
                }
                else if (count < 0x1000000)
                {
                    return 4 + count;
                }
                else
                {
                    // Five bytes: 0x64 [4 bytes for count]
                    return 5 + count;
                }
            }
            else if (value is byte[])
            {
                byte[] raw = (value as byte[]);

                // Same thresholds as for strings, except that raw data has no 3-byte length form,
                // so anything from 0x10000 bytes up takes a 4-byte length.
                if (raw.Length <= (int)OpackType.Raw32 - (int)OpackType.Raw0)
                {
                    return 1 + raw.Length;
                }
                else if (raw.Length < 0x100)
                {
                    // 0x91
                    return 2 + raw.Length;
                }
                else if (raw.Length < 0x10000)
                {
                    return 3 + raw.Length;
                }
                else
                {
                    // Five bytes: 0x93 [4 bytes for length]
                    return 5 + raw.Length;
                }
            }
            else if (value is string[])
            {
                string[] items = (value as string[]);
                length++;

                // From 15 items the count no longer fits the low nibble below 0xf, so the
                // terminated 0xdf form is used and its closing Terminator costs one more byte.
                if (items.Length >= 15)
                {
                    // One additional terminator
                    length++;
                }

                foreach(string item in items)
                {
                    length += Length(item);
                }
            }
            else if (value is Dictionary<string, object>)
            {
                Dictionary<string, object> dictionary = (value as Dictionary<string, object>);
                length++;

                if (dictionary.Count >= 15)
                {
                    length++;
                }

                // Each entry costs the size of its key plus its value. Values recurse through the
                // same type rules, so an unsupported value type throws here before any buffer is
                // allocated.
                foreach(string key in dictionary.Keys)
                {
                    length += Length(key);
                    length += Length(dictionary[key]);
                }
            }
            else
            {
                throw new NotImplementedException("OPACK: We haven't implemented calc length for type " + value.GetType());
            }

            return length;
        }

        //***************************************************************************************

        static int Length(ulong value)
        {
            // Determine # of bytes long the OPACK number ought to be
            if (value < 0x100)
            {
                // Tag plus payload: 200 needs 1 byte (2 in all), 300 needs 2 (3), 70000 needs 4
                // (5), and from 0x80000000 the 8-byte form applies (9).
                return 2;
            }
            else if (value < 0x10000)
            {
                return 3;
            }
            else if (value < 0x80000000)
            {
                // The limit is 0x80000000 rather than 0x100000000, so the 4-byte form never sets
                // the top bit and Decode's int assembly stays non-negative.
                return 5;
            }
            else
            {
                return 9;
            }
        }

        //***************************************************************************************

        static void Encode(byte[] buffer, ref int position, ulong value)
        {
            // Writes the tag, then the payload least significant byte first, using the same
            // thresholds as Length(ulong) so the sizes agree.
            if (value < 0x100)
            {
                buffer[position++] = (byte)OpackType.Int8Bit;
                buffer[position++] = (byte)value;
            }
            else if (value < 0x10000)
            {
                buffer[position++] = (byte)OpackType.Int16Bit;
                buffer[position++] = (byte)(value & 0xff);
                buffer[position++] = (byte)(value >> 8 & 0xff);
            }
            else if (value < 0x80000000)
            {
                buffer[position++] = (byte)OpackType.Int32Bit;
                buffer[position++] = (byte)(value & 0xff);
                buffer[position++] = (byte)(value >> 8 & 0xff);
                buffer[position++] = (byte)(value >> 16 & 0xff);
                buffer[position++] = (byte)(value >> 24 & 0xff);
            }
            else
            {
                buffer[position++] = (byte)OpackType.Int64Bit;

                buffer[position++] = (byte)(value & 0xff);
                buffer[position++] = (byte)(value >> 8 & 0xff);
                buffer[position++] = (byte)(value >> 16 & 0xff);
                buffer[position++] = (byte)(value >> 24 & 0xff);
                buffer[position++] = (byte)(value >> 32 & 0xff);
                buffer[position++] = (byte)(value >> 40 & 0xff);
                buffer[position++] = (byte)(value >> 48 & 0xff);
                buffer[position++] = (byte)(value >> 56 & 0xff);
            }
        }

        //***************************************************************************************

        static void EncodeValue(byte[] buffer, ref int position, object value)
        {
            if (value is bool)
            {
                bool flag = (bool)value;
                buffer[position++] = (byte)(flag ? OpackType.True : OpackType.False);
            }
            else if (value is int)
            {
                int number = (int)value;

                // -1 has its own tag; every other negative value is rejected by the final else.
                if (number == -1)
                {
                    buffer[position++] = (byte)OpackType.Minus1;
                }
                else if (number >= 0 && number <= 39)
                {
                    // For example, 5 is written as the single byte 0x0d.
                    buffer[position++] = (byte)((int)OpackType.Integer0 + number);
                }
                else if (number > 0)
                {
                    // Values from 40 up go through Encode(ulong); number is positive here, so the
                    // cast keeps its value.
                    Encode(buffer, ref position, (ulong)number);
                }
                else
                {
                    throw new NotImplementedException("OPACK: We haven't implemented encode for negative " + value.GetType());
                }
            }
            else if (value is long)
            {
                long number = (long)value;

                if (number == -1)
                {
                    buffer[position++] = (byte)OpackType.Minus1;
                }
                else if (number >= 0 && number <= 39)
                {
                    buffer[position++] = (byte)((int)OpackType.Integer0 + (int)number);
                }
                else if (number > 0)
                {
                    Encode(buffer, ref position, (ulong)number);
                }
                else
                {
                    throw new NotImplementedException("OPACK: We haven't implemented encode for negative " + value.GetType());
                }
            }
            else if (value is ulong)
            {
                ulong number = (ulong)value;

                if (number >= 0 && number <= 39)
                {
                    buffer[position++] = (byte)((int)OpackType.Integer0 + (int)number);
                }
                else 
                {
                    Encode(buffer, ref position, number);
                }
            }
            else if (value is string)
            {
                string text = (value as string);
                int count = Encoding.UTF8.GetByteCount(text);

                // Length bytes follow the tag little-endian; a 300-byte string, for example,
                // starts 0x62 0x2c 0x01.
                if (count <= (int)OpackType.String32 - (int)OpackType.String0)
                {
                    buffer[position++] = (byte)((int)OpackType.String0 + count);
                }
                else if (count < 0x100)
                {
                    buffer[position++] = (byte)OpackType.StringLen1;
                    buffer[position++] = (byte)count;
                }
                else if (count < 0x10000)
                {
                    buffer[position++] = (byte)OpackType.StringLen2;
                    buffer[position++] = (byte)(count & 0xff);
                    buffer[position++] = (byte)(count >> 8 & 0xff);
                }
                else if (count < 0x1000000)
                {
                    buffer[position++] = (byte)OpackType.StringLen3;
                    buffer[position++] = (byte)(count & 0xff);
                    buffer[position++] = (byte)(count >> 8 & 0xff);
                    buffer[position++] = (byte)(count >> 16 & 0xff);
                }
                else
                {
                    buffer[position++] = (byte)OpackType.StringLen4;
                    buffer[position++] = (byte)(count & 0xff);
                    buffer[position++] = (byte)(count >> 8 & 0xff);
                    buffer[position++] = (byte)(count >> 16 & 0xff);
                    buffer[position++] = (byte)(count >> 24 & 0xff);
                }

                // count comes from GetByteCount, so it equals the length of GetBytes(text) and the
                // copy fills exactly the space Length reserved.
                Array.Copy(Encoding.UTF8.GetBytes(text), 0, buffer, position, count);

                position += count;
            }
            else if (value is byte[])
            {
                // byte[]
                byte[] raw = (value as byte[]);

                if (raw.Length <= (int)OpackType.Raw32 - (int)OpackType.Raw0)
                {
                    buffer[position++] = (byte)((int)OpackType.Raw0 + raw.Length);
                }
                else if (raw.Length < 0x100)
                {
                    buffer[position++] = (byte)OpackType.RawLen1Byte; // Second Byte (Len)
                    buffer[position++] = (byte)(raw.Length);
                }
                else if (raw.Length < 0x10000)
                {
                    buffer[position++] = (byte)OpackType.RawLen2Bytes;
                    buffer[position++] = (byte)(raw.Length);
                    buffer[position++] = (byte)(raw.Length >> 8);
                }
                else
                {
                    // From 0x10000 bytes the 0x93 form with a 4-byte length is written; the 8-byte
                    // form that Decode also reads is not produced here.
                    buffer[position++] = (byte)OpackType.RawLen4Bytes;
                    buffer[position++] = (byte)(raw.Length);
                    buffer[position++] = (byte)(raw.Length >> 8);
                    buffer[position++] = (byte)(raw.Length >> 16);
                    buffer[position++] = (byte)(raw.Length >> 24);
                }

                Array.Copy(raw, 0, buffer, position, raw.Length);

                position += raw.Length;
            }
            else if (value is string[])
            {
                string[] items = (value as string[]);

                // Arrays of 15 or more items use 0xdf plus a closing Terminator; shorter ones put
                // the count in the low nibble, so 3 items give 0xd3.
                if (items.Length >= 15)
                {
                    // Terminated array
                    buffer[position++] = 0xdf;
                }
                else
                {
                    buffer[position++] = (byte)((int)OpackType.Array + items.Length);
                }

                foreach (string item in items)
                {
                    EncodeValue(buffer, ref position, item);
                }

                if (items.Length >= 15)
                {
                    // 0x03 terminator
                    buffer[position++] = (byte)OpackType.Terminator;
                }
            }
            else if (value is Dictionary<string, object>)
            {
                Dictionary<string, object> dictionary = (value as Dictionary<string, object>);

                // Same rule as arrays: 15 or more pairs use 0xef plus a closing Terminator, while
                // 2 pairs give 0xe2.
                if (dictionary.Count >= 15)
                {
                    // Terminated dictionary
                    buffer[position++] = 0xef;
                }
                else
                {
                    buffer[position++] = (byte)((int)OpackType.Dictionary + dictionary.Count);
                }

                // Keys and values are written alternately in the dictionary's enumeration order,
                // which Decode reads back as pairs. Length walks the same keys, so the sizes
                // agree.
                foreach (string key in dictionary.Keys)
                {
                    EncodeValue(buffer, ref position, key);
                    EncodeValue(buffer, ref position, dictionary[key]);
                }

                if (dictionary.Count >= 15)
                {
                    // 0x03 terminator
                    buffer[position++] = (byte)OpackType.Terminator;
                }
            }
            else
            {
                throw new NotImplementedException("OPACK: We haven't implemented encode for type " + value.GetType());
            }
        }

        //***************************************************************************************
    }
}
