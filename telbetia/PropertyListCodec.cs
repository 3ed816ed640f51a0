using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronIO;

namespace telbetia
{
    internal static class PropertyListCodec
    {
        /// <summary>
        /// The BPLIST sub-sections are dated 1/1/2001
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The binary PLIST header ("bplist00")
        /// </summary>
        private static readonly byte[] DefaultHeader = new byte[] { 98, 112, 108, 105, 115, 116, 48, 48 };

        /// <summary>
        /// Parses a binary PLIST file into a dictionary structure
        /// </summary>
        /// <param name="source">The bytes to parse.</param>
        /// <returns>The root dictionary.</returns>
        /// <exception cref="System.NotImplementedException">Thrown when a given bplist object is parsed that is not handled.</exception>
        public static PlistDocument Parse(byte[] source)
        {
            if (source.Length < DefaultHeader.Length + 32)
            {
                throw new FormatException("PList data is too short");
            }
            for (var i = 0; i < DefaultHeader.Length; i++)
            {
                if (source[i] != DefaultHeader[i])
                {
                    throw new FormatException("Bad PList header");
                }
            }
            var trailer = new Trailer(source, source.Length - 32);
            var dict = ReadObject(source, trailer, trailer.topObject, new HashSet<long>()) as PlistDictionary;
            if (dict == null)
            {
                throw new FormatException("The plist data doesn't start with a root dictionary");
            }
            return new PlistDocument(dict);
        }

        /// <summary>
        /// Reads the given big-endian bytes as a number
        /// </summary>
        private static long BytesToLong(byte[] source, long offset, int length)
        {
            long result = 0;
            for (var i = 0; i < length; i++)
            {
                result <<= 8;
                result += source[offset + i];
            }
            return result;
        }

        /// <summary>
        /// Converts the given bytes into a little-endian representation of a number
        /// </summary>
        private static byte[] ToLittleEndian(byte[] source, long offset, int length)
        {
            var result = new byte[length];
            Array.Copy(source, (int)offset, result, 0, length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(result);
            }
            return result;
        }

        /// <summary>
        /// Converts a big-endian sequence of bytes into a long
        /// </summary>
        private static long ReadLong(byte[] source, long offset, int length)
        {
            if (length > 8)
            {
                return BytesToLong(source, offset + (length - 8), 8);
            }
            return BytesToLong(source, offset, length);
        }

        /// <summary>
        /// Reads a count that is stored as a BPLIST integer object.
        /// </summary>
        /// <param name="source">The source bytes that contain the encoded integer.</param>
        /// <param name="offset">The offset of the integer; moved past it on return.</param>
        private static int ReadCount(byte[] source, ref long offset)
        {
            if ((source[offset] >> 4) != (int)Marker.IntegerMarker)
            {
                throw new FormatException("Invalid format - Expected an integer");
            }
            var byteLen = 1 << (source[offset] & 0xF);
            offset++;
            var ret = (int)ReadLong(source, offset, byteLen);
            offset += byteLen;
            return ret;
        }

        /// <summary>
        /// Reads a BPLIST object
        /// </summary>
        /// <param name="source">The byte source</param>
        /// <param name="trailer">The trailer describing the data</param>
        /// <param name="objIndex">Index of the object to read.</param>
        /// <param name="parents">The indexes of the dictionaries and arrays being read around this object.</param>
        /// <returns>The BPLIST object read.</returns>
        /// <exception cref="T:System.NotImplementedException">Thrown when a given bplist object is parsed that is not handled.</exception>
        private static PlistNode ReadObject(byte[] source, Trailer trailer, long objIndex, HashSet<long> parents)
        {
            // Sanity check
            if (objIndex < 0 || objIndex >= trailer.objectCount)
            {
                throw new ArgumentOutOfRangeException("objIndex", "Object index is out of bounds");
            }
            // An object that holds itself, directly or through its children, would be read forever
            if (!parents.Add(objIndex))
            {
                throw new FormatException("Object " + objIndex + " contains itself");
            }

            var offset = trailer.offsetTableOffset + (objIndex * trailer.offsetIntSize);
            var length = trailer.offsetIntSize;
            // Go to offset
            var pos = BytesToLong(source, offset, length);

            PlistNode ret = null;

            switch (source[pos] >> 4)
            {
                case (byte)Marker.NullBoolFill:
                    switch (source[pos] & 0xF)
                    {
                        case 0:
                            ret = new NullValue();
                            break;
                        case 0x8:
                        case 0x9:
                            ret = new ValueNode<bool>(source[pos] == 0x9);
                            break;
                    }
                    break;
                // Dictionary
                case (byte)Marker.Dict:
                    ret = new PlistDictionary();
                    var entries = source[pos] & 0xF;
                    var dPos = pos + 1;
                    if (entries == 0xF)
                    {
                        entries = ReadCount(source, ref dPos);
                    }

                    for (var i = 0; i < entries; i++)
                    {
                        var key = BytesToLong(source, dPos + (i * trailer.objectRefSize), trailer.objectRefSize);
                        var name = ReadObject(source, trailer, key, parents) as ValueNode<string>;
                        if (name == null)
                        {
                            throw new FormatException("Dictionary key is not a string");
                        }
                        var val = BytesToLong(source, dPos + ((i + entries) * trailer.objectRefSize), trailer.objectRefSize);
                        var value = ReadObject(source, trailer, val, parents);
                        ((PlistDictionary)ret)[name.GetValue()] = value;
                    }
                    break;
                // ASCII String
                case (byte)Marker.StringA:
                    var strLength = source[pos] & 0xF;
                    var sPos = pos + 1;
                    if (strLength == 0xF)
                    {
                        strLength = ReadCount(source, ref sPos);
                    }
                    ret = new ValueNode<string>(Encoding.ASCII.GetString(source, (int)sPos, strLength));
                    break;
                // UTF16 String
                case (byte)Marker.StringU:
                    var sLength = source[pos] & 0xF;
                    var uPos = pos + 1;
                    if (sLength == 0xF)
                    {
                        sLength = ReadCount(source, ref uPos);
                    }
                    ret = new ValueNode<string>(Encoding.BigEndianUnicode.GetString(source, (int)uPos, sLength * 2));
                    break;
                // UID
                case (byte)Marker.Uid:
                    ret = new UidValue(source, pos + 1, (source[pos] & 0xF) + 1);
                    break;
                //integer
                case (byte)Marker.IntegerMarker:
                    var iLength = 1 << (source[pos] & 0xF);
                    var intVal = ReadLong(source, pos + 1, iLength);
                    if (intVal >= Int32.MinValue && intVal <= Int32.MaxValue)
                    {
                        ret = new ValueNode<int>((int)intVal);
                    }
                    else
                    {
                        ret = new ValueNode<long>(intVal);
                    }
                    break;
                //real
                case (byte)Marker.Real:
                    var rLength = 1 << (source[pos] & 0xF);
                    if (rLength == 4)
                    {
                        ret = new ValueNode<double>(BitConverter.ToSingle(ToLittleEndian(source, pos + 1, 4), 0));
                    }
                    else if (rLength == 8)
                    {
                        ret = new ValueNode<double>(BitConverter.ToDouble(ToLittleEndian(source, pos + 1, 8), 0));
                    }
                    else
                    {
                        throw new NotImplementedException("BPlist real size not supported: count=" + (source[pos] & 0xF));
                    }
                    break;
                // Array
                case (byte)Marker.Array:
                    var aCount = source[pos] & 0xF;
                    var aPos = pos + 1;
                    if (aCount == 0xF)
                    {
                        aCount = ReadCount(source, ref aPos);
                    }
                    ret = new PlistArray();
                    for (var i = 0; i < aCount; i++)
                    {
                        var valIndex = BytesToLong(source, aPos + (trailer.objectRefSize * i), trailer.objectRefSize);
                        var ta = ReadObject(source, trailer, valIndex, parents);
                        ((PlistArray)ret).Add(ta);
                    }
                    break;
                // Data
                case (byte)Marker.Data:
                    var dLength = source[pos] & 0xF;
                    var dataPos = pos + 1;
                    if (dLength == 0xF)
                    {
                        dLength = ReadCount(source, ref dataPos);
                    }
                    ret = new ByteBuffer(source, dataPos, dLength);
                    break;
                //date
                case (byte)Marker.Date:
                    if ((source[pos] & 0xF) == 0x3)
                    {
                        var bits = BitConverter.ToDouble(ToLittleEndian(source, pos + 1, 8), 0);
                        ret = new ValueNode<DateTime>(Epoch.AddSeconds(bits));
                    }
                    break;
                default:
                    throw new NotImplementedException("BPlist Marker not supported: " + ((Marker)((source[pos] & 0xF0) >> 4)));
            }

            parents.Remove(objIndex);
            return ret;
        }

        /// <summary>
        /// Saves a dictionary as a binary plist into an output buffer.
        /// </summary>
        /// <param name="document">The document whose root is written.</param>
        public static byte[] Serialize(PlistDocument document)
        {
            byte[] output;
            using (var buff = new MemoryStream())
            {
                buff.Write(DefaultHeader, 0, DefaultHeader.Length);

                // Object index
                var objects = new List<ObjectEntry>();
                // Collect unique objects
                CollectObjects(objects, document.GetRoot());

                // Object reference byte length
                var refSize = GetByteCount(objects.Count);
                // Collect object byte data
                WriteObjects(buff, objects, refSize);

                // Output object index
                var objOffsets = buff.Position;
                var offSize = GetByteCount(objOffsets);
                WriteOffsetTable(buff, objects, offSize);

                // Output the trailer
                WriteTrailer(buff, offSize, refSize, objects.Count, objOffsets);

                // Get the data bytes
                output = new byte[buff.Length];
                Array.Copy(buff.GetBuffer(), output, buff.Length);
            }

            return output;
        }

        /// <summary>
        /// Determines how many bytes need to be used to serialize the given integer value
        /// </summary>
        private static int GetByteCount(long count)
        {
            if (count == 0)
            {
                return 1;
            }

            int bytes = 0;
            while (count > 0)
            {
                count >>= 8;
                bytes++;
            }
            return bytes;
        }

        /// <summary>
        /// Determines the power of two of the byte length needed to serialize the given integer value
        /// </summary>
        private static int GetIntegerPower(long count)
        {
            if ((count & unchecked((long)0xFFFFFFFF00000000)) != 0)
            {
                return 3;
            }
            if ((count & 0xFFFF0000) != 0)
            {
                return 2;
            }
            if ((count & 0xFF00) != 0)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Adds the given object to the object list
        /// </summary>
        private static void CollectObjects(List<ObjectEntry> table, PlistNode value)
        {
            if (IndexOf(table, value) != -1)
            {
                return;
            }
            table.Add(new ObjectEntry(value));

            var d = value as PlistDictionary;
            if (d != null)
            {
                var keys = d.Keys();
                foreach (var key in keys)
                {
                    CollectObjects(table, new ValueNode<string>(key));
                }
                foreach (var key in keys)
                {
                    CollectObjects(table, d[key]);
                }
            }
            else
            {
                var arr = value as PlistArray;
                if (arr != null)
                {
                    foreach (var val in arr)
                    {
                        CollectObjects(table, val);
                    }
                }
            }
        }

        private static int IndexOf(List<ObjectEntry> table, PlistNode value)
        {
            var i = 0;
            foreach (var entry in table)
            {
                if (entry.Value.Equals(value))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Writes each of the objects from the input list into stream
        /// </summary>
        /// <param name="memoryStream">The output stream</param>
        /// <param name="objectTable">List of objects.</param>
        /// <param name="objRefSize">Number of bytes used to write each object.</param>
        private static void WriteObjects(MemoryStream memoryStream, List<ObjectEntry> objectTable, int objRefSize)
        {
            foreach (var o in objectTable)
            {
                o.Offset = memoryStream.Position;
                WriteObject(memoryStream, objectTable, o.Value, objRefSize);
            }
        }

        /// <summary>
        /// Writes the value to a stream
        /// </summary>
        /// <param name="memoryStream">The output stream</param>
        /// <param name="objectTable">Object index.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="objRefSize">Number of bytes used to write each object.</param>
        /// <exception cref="T:System.NotImplementedException">Thrown when a given object is not supported.</exception>
        private static void WriteObject(MemoryStream memoryStream, List<ObjectEntry> objectTable, PlistNode value, int objRefSize)
        {
            if (value is PlistDictionary)
            {
                var d = (PlistDictionary)value;
                WriteMarker(memoryStream, objectTable, Marker.Dict, d.Count(), objRefSize);
                var keys = d.Keys();
                foreach (var key in keys)
                {
                    WriteBigEndian(memoryStream, IndexOf(objectTable, new ValueNode<string>(key)), objRefSize);
                }
                foreach (var key in keys)
                {
                    WriteBigEndian(memoryStream, IndexOf(objectTable, d[key]), objRefSize);
                }
            }
            else if (value is PlistArray)
            {
                var arr = (PlistArray)value;
                WriteMarker(memoryStream, objectTable, Marker.Array, arr.Count(), objRefSize);
                for (var i = 0; i < arr.Count(); i++)
                {
                    WriteBigEndian(memoryStream, IndexOf(objectTable, arr[i]), objRefSize);
                }
            }
            else if (value is ValueNode<string>)
            {
                var str = ((ValueNode<string>)value).GetValue();
                if (IsAscii(str))
                {
                    var bytes = Encoding.ASCII.GetBytes(str);
                    WriteMarker(memoryStream, objectTable, Marker.StringA, bytes.Length, objRefSize);
                    memoryStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    var bytes = Encoding.BigEndianUnicode.GetBytes(str);
                    WriteMarker(memoryStream, objectTable, Marker.StringU, bytes.Length / 2, objRefSize);
                    memoryStream.Write(bytes, 0, bytes.Length);
                }
            }
            else if (value is ValueNode<int>)
            {
                WriteInteger(memoryStream, ((ValueNode<int>)value).GetValue());
            }
            else if (value is ValueNode<long>)
            {
                WriteInteger(memoryStream, ((ValueNode<long>)value).GetValue());
            }
            else if (value is UidValue)
            {
                var bytes = ((ByteBuffer)value).GetData();
                memoryStream.WriteByte((byte)(((int)Marker.Uid << 4) + (bytes.Length - 1)));
                memoryStream.Write(bytes, 0, bytes.Length);
            }
            else if (value is ByteBuffer)
            {
                var bytes = ((ByteBuffer)value).GetData();
                WriteMarker(memoryStream, objectTable, Marker.Data,bytes.Length, objRefSize);
                memoryStream.Write(bytes, 0, bytes.Length);
            }
            else if (value is ValueNode<bool>)
            {
                memoryStream.WriteByte((byte)(((ValueNode<bool>)value).GetValue() ? 0x9 : 0x8));
            }
            else if (value is ValueNode<double>)
            {
                memoryStream.WriteByte((byte)(((int)Marker.Real << 4) + 3));
                WriteBigEndian(memoryStream, BitConverter.DoubleToInt64Bits(((ValueNode<double>)value).GetValue()), 8);
            }
            else if (value is ValueNode<DateTime>)
            {
                memoryStream.WriteByte((byte)(((int)Marker.Date << 4) + 3));
                WriteBigEndian(memoryStream, BitConverter.DoubleToInt64Bits((((ValueNode<DateTime>)value).GetValue() - Epoch).TotalSeconds), 8);
            }
            else if (value is NullValue)
            {
                memoryStream.WriteByte((byte)Marker.NullBoolFill);
            }
            else
            {
                throw new NotImplementedException("Cannot serialise " + value.GetType().FullName);
            }
        }

        /// <summary>
        /// Determines whether the specified string is pure ASCII
        /// </summary>
        /// <returns><c>true</c> if the specified string is ASCII; otherwise, <c>false</c>.</returns>
        private static bool IsAscii(string text)
        {
            foreach (var c in text)
            {
                if (c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes an encoded object marker into the given output stream
        /// </summary>
        /// <param name="output">The stream to write to</param>
        /// <param name="objectTable">Object index</param>
        /// <param name="marker">The object types marker</param>
        /// <param name="count">The element count</param>
        /// <param name="objRefSize">Number of bytes used to write each object.</param>
        private static void WriteMarker(MemoryStream output, List<ObjectEntry> objectTable, Marker marker, int count, int objRefSize)
        {
            var valSize = count < 0xF ? count : 0xF;
            output.WriteByte((byte)(((int)marker << 4) + valSize));
            if (count >= 0xF)
            {
                WriteObject(output, objectTable, new ValueNode<int>(count), objRefSize);
            }
        }

        /// <summary>
        /// Writes an integer object into the given output stream
        /// </summary>
        /// <remarks>
        /// If the integer is negative, it will consume 8 bytes.
        /// </remarks>
        private static void WriteInteger(MemoryStream output, long value)
        {
            var len = value < 0 ? 3 : GetIntegerPower(value);
            output.WriteByte((byte)(((int)Marker.IntegerMarker << 4) + len));

            // Write the number
            WriteBigEndian(output, value, 1 << len);
        }
        private static void WriteBigEndian(MemoryStream output, long value, int length)
        {
            for (var i = 0; i < length; i++)
            {
                output.WriteByte((byte)(value >> (((length - 1) - i) * 8)));
            }
        }

        /// <summary>
        /// Writes the object reference table to the output stream
        /// </summary>
        /// <param name="output">The stream to write to</param>
        /// <param name="objectTable">The object table.</param>
        /// <param name="offSize">Size of the off in bytes.</param>
        private static void WriteOffsetTable(MemoryStream output, List<ObjectEntry> objectTable, int offSize)
        {
            // Write offsets
            foreach (var o in objectTable)
            {
                WriteBigEndian(output, o.Offset, offSize);
            }
        }

        /// <summary>
        /// Outputs the final index trailer
        /// </summary>
        /// <param name="output"></param>
        /// <param name="offSize">Byte size of each offset</param>
        /// <param name="refSize">Byte size of each object ref</param>
        /// <param name="objectCount">Number of objects in the table</param>
        /// <param name="objOffset">Byte of the index table</param>
        private static void WriteTrailer(MemoryStream output, int offSize, int refSize, int objectCount, long objOffset)
        {
            WriteBigEndian(output, 0, 5);
            output.WriteByte(0); //sort version
            output.WriteByte((byte)offSize); //offset size
            output.WriteByte((byte)refSize); //object ref size
            WriteBigEndian(output, objectCount, 8);
            WriteBigEndian(output, 0, 8); // top object
            WriteBigEndian(output, objOffset, 8); //offset table offset
        }

        /// <summary>
        /// An object and the byte offset it's serialized data is at
        /// </summary>
        private sealed class ObjectEntry
        {
            public PlistNode Value;
            public long Offset;

            public ObjectEntry(PlistNode value)
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// Record describing the trailer used for indexing a binary plist  
        /// </summary>
        private sealed class Trailer
        {
            public int offsetIntSize;
            public int objectRefSize;
            public long objectCount;
            public long topObject;
            public long offsetTableOffset;

            public Trailer(byte[] source, long offset)
            {
                this.offsetIntSize = (int)PropertyListCodec.BytesToLong(source, offset + 6, 1);
                this.objectRefSize = (int)PropertyListCodec.BytesToLong(source, offset + 7, 1);
                this.objectCount = PropertyListCodec.BytesToLong(source, offset + 8, 8);
                this.topObject = PropertyListCodec.BytesToLong(source, offset + 16, 8);
                this.offsetTableOffset = PropertyListCodec.BytesToLong(source, offset + 24, 8);
            }
        }

        /// <summary>
        /// Binary PLIST object types
        /// </summary>
        private enum Marker
        {
            NullBoolFill = 0x0,
            IntegerMarker = 0x1,
            Real = 0x2,
            Date = 0x3,
            Data = 0x4,
            StringA = 0x5,
            StringU = 0x6,
            Uid = 0x8,
            Array = 0xA,
            Set = 0xC,
            Dict = 0xD,
        }
    }
}
