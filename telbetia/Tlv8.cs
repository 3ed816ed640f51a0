using System;
using System.Collections.Generic;

namespace telbetia
{
    internal static partial class Tlv8
    {
        public static byte GetByte(List<Tlv8Item> list, int type, int index)
        {
            var component = list.Find(x => x.Type == type);

            if (component != null && index < component.Size)
            {
                return component.Value[index];
            }

            return 0;
        }

        public static byte[] GetBytes(List<Tlv8Item> list, int type)
        {
            var component = list.Find(x => x.Type == type);

            if (component != null)
            {
                return component.Value;
            }

            return null;
        }

        public static List<Tlv8Item> Decode(byte[] packet)
        {
            var header = new Tlv8Item();
            var state = Tlv8State.ExpectingType;
            var dataList = new List<Tlv8Item>();

            header.Type = 0;

            for (var i = 0; i < packet.Length; ++i)
            {
                switch (state)
                {
                    case Tlv8State.ExpectingType:
                        header.Type = packet[i];
                        state = Tlv8State.ExpectingSize;
                        break;

                    case Tlv8State.ExpectingSize:
                        header.Size = packet[i];
                        state = Tlv8State.ExpectingData;
                        break;

                    case Tlv8State.ExpectingData:
                        {
                            if (header.Size > packet.Length - i)
                                throw new ArgumentException("Record data length is shorter than the record size");

                            var item = dataList.Find(x => x.Type == header.Type);

                            if (item == null)
                            {
                                var update = new Tlv8Item();
                                update.Type = header.Type;
                                update.Size = header.Size;
                                update.Value = new byte[header.Size];

                                item = update;

                                System.Array.Copy(packet, i, item.Value, 0, header.Size);
                                dataList.Add(item);
                            }
                            else
                            {
                                var newList = new byte[item.Value.Length + header.Size];

                                System.Array.Copy(item.Value, 0, newList, 0, item.Value.Length);
                                System.Array.Copy(packet, i, newList, item.Value.Length, header.Size);

                                item.Size += header.Size;
                                item.Value = newList;
                            }

                            i += header.Size - 1;
                            state = Tlv8State.ExpectingType;
                        }
                        break;
                }
            }

            return dataList;
        }

        public static byte[] Encode(List<Tlv8Item> list)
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
    internal sealed class Tlv8Item
    {
        public int Type;
        public int Size;
        public byte[] Value;
    }

    internal enum Tlv8State
    {
        ExpectingType,
        ExpectingSize,
        ExpectingData
    }
}
