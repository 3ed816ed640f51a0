using System;
using System.Collections.Generic;

namespace telbetia
{
    internal static partial class DnsChunker
    {
        public static byte GetRecordByte(List<DnsChunk> list, int type, int index)
        {
            var component = list.Find(x => x.Type == type);

            if (component != null && index < component.Size)
            {
                return component.Value[index];
            }

            return 0;
        }

        public static byte[] GetRecordBytes(List<DnsChunk> list, int type)
        {
            var component = list.Find(x => x.Type == type);

            if (component != null)
            {
                return component.Value;
            }

            return null;
        }

        public static List<DnsChunk> DecodeRecords(byte[] packet)
        {
            var opackData = new DnsChunk();
            var state = OPACKState.ExpectingType;
            var dataList = new List<DnsChunk>();

            opackData.Type = 0;

            for (var i = 0; i < packet.Length; ++i)
            {
                switch (state)
                {
                    case OPACKState.ExpectingType:
                        opackData.Type = packet[i];
                        state = OPACKState.ExpectingSize;
                        break;

                    case OPACKState.ExpectingSize:
                        opackData.Size = packet[i];
                        state = OPACKState.ExpectingData;
                        break;

                    case OPACKState.ExpectingData:
                        {
                            if (opackData.Size > packet.Length - i)
                                throw new ArgumentException("Record data length is shorter than the record size");

                            var item = dataList.Find(x => x.Type == opackData.Type);

                            if (item == null)
                            {
                                var update = new DnsChunk();
                                update.Type = opackData.Type;
                                update.Size = opackData.Size;
                                update.Value = new byte[opackData.Size];

                                item = update;

                                System.Array.Copy(packet, i, item.Value, 0, opackData.Size);
                                dataList.Add(item);
                            }
                            else
                            {
                                var newList = new byte[item.Value.Length + opackData.Size];

                                System.Array.Copy(item.Value, 0, newList, 0, item.Value.Length);
                                System.Array.Copy(packet, i, newList, item.Value.Length, opackData.Size);

                                item.Size += opackData.Size;
                                item.Value = newList;
                            }

                            i += opackData.Size - 1;
                            state = OPACKState.ExpectingType;
                        }
                        break;
                }
            }

            return dataList;
        }

        public static byte[] EncodeRecords(List<DnsChunk> list)
        {
            int dataLength = 0;

            foreach (var item in list)
            {
                var remainder = item.Value.Length % 0xFF;

                dataLength += remainder > 0 ? remainder + 2 : 0;
                dataLength += item.Value.Length / 255 * 257;
            }

            var packet = new byte[dataLength];
            var packetPosition = 0;

            foreach (var item in list)
            {
                var itemPosition = 0;
                var loops = item.Value.Length / 0xFF;
                var remainder = item.Value.Length % 0xFF;

                while (loops > 0)
                {
                    packet[packetPosition++] = (byte)item.Type;
                    packet[packetPosition++] = 255;

                    System.Array.Copy(item.Value, itemPosition, packet, packetPosition, 255);

                    itemPosition += 255;
                    packetPosition += 255;
                    loops--;
                }

                if (remainder > 0)
                {
                    packet[packetPosition++] = (byte)item.Type;
                    packet[packetPosition++] = (byte)remainder;

                    System.Array.Copy(item.Value, itemPosition, packet, packetPosition, remainder);

                    packetPosition += remainder;
                }
            }

            return packet;
        }
    }
}

namespace telbetia
{
    /// <summary>
    /// One TLV8 item: its type, its length and its value, joined over fragments.
    /// </summary>
    internal sealed class DnsChunk
    {
        public int Type;
        public int Size;
        public byte[] Value;
    }

    internal enum OPACKState
    {
        ExpectingType,
        ExpectingSize,
        ExpectingData
    }
}
