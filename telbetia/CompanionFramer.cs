using System;

using Crestron.SimplSharp;

namespace telbetia
{
    internal sealed class CompanionFramer
    {
        int _received;
        bool _headerComplete;
        Action<byte[]> _frameHandler;
        byte[] _frame = new byte[4];

        public CompanionFramer() { }

        public Action<byte[]> GetFrameHandler() { return _frameHandler; }
        public void SetFrameHandler(Action<byte[]> handler) { _frameHandler = handler; }

        public void Feed(byte[] data, int length)
        {
            int position = 0;

            while (position < length)
            {
                if (!_headerComplete)
                {
                    var headerBytes = Math.Min(4 - _received, length - position);
                    System.Array.Copy(data, position, _frame, _received, headerBytes);
                    _received += headerBytes;
                    position += headerBytes;

                    if (_received < 4)
                        return;

                    var size = ReadLength(_frame, 0);
                    var expanded = new byte[size + 4];
                    System.Array.Copy(_frame, expanded, 4);
                    _frame = expanded;
                    _headerComplete = true;
                }

                var bodyBytes = Math.Min(_frame.Length - _received, length - position);
                System.Array.Copy(data, position, _frame, _received, bodyBytes);
                _received += bodyBytes;
                position += bodyBytes;

                if (_received < _frame.Length)
                    return;

                var complete = _frame;
                _frame = new byte[4];
                _received = 0;
                _headerComplete = false;
                GetFrameHandler()(complete);
            }
        }

        //
        // Type  Length
        //  0x??  0xLL 0xLL 0xLL
        //
        // 0x?? = type number
        // 0xLL ... 0xLL = 24 bit big endian length

        public static byte[] WrapFrame(FrameType tag, byte[] data)
        {
            var length = data.Length;
            var datablock = new byte[length + 4];

            datablock[0] = (byte)tag;
            datablock[1] = (byte)(length >> 16);
            datablock[2] = (byte)(length >> 8);
            datablock[3] = (byte)(length);
            System.Array.Copy(data, 0, datablock, 4, length);

            return datablock;
        }

        public static FrameType GetFrameType(byte[] item)
        {
            if (item.Length < 1)
                throw new ArgumentException("Companion Link header type is missing");

            return (FrameType)(item[0]);
        }

        public static int ReadLength(byte[] item, int index)
        {
            if ((item.Length - index) < 4)
                throw new ArgumentException("Companion Link header length is too short");

            return (item[index + 1] << 16) + (item[index + 2] << 8) + (item[index + 3]);
        }

        public static byte[] ExtractPayload(byte[] item)
        {
            var length = ReadLength(item, 0);

            if ((item.Length - 4) < length)
                throw new ArgumentException("Companion Link data length is shorter than the header length");

            var datablock = new byte[length];
            System.Array.Copy(item, 4, datablock, 0, length);

            return datablock;
        }

        public static byte[] ExtractFrame(byte[] stream)
        {
            if (stream.Length < 4)
                throw new ArgumentException("Companion Link header length is too short");

            var length = (stream[1] << 16) + (stream[2] << 8) + (stream[3]) + 4;

            if (stream.Length < length)
                throw new ArgumentException("Companion Link data length is shorter than the header length");

            var datablock = new byte[length];
            System.Array.Copy(stream, datablock, length);

            return datablock;
        }

        internal enum FrameType : int
        {
            Unknown = 0x00,
            NoOp = 0x01,

            PS_Start = 0x03,
            PS_Next = 0x04,

            PV_Start = 0x05,
            PV_Next = 0x06,

            U_OPACK = 0x07,
            E_OPACK = 0x08,
            P_OPACK = 0x09,

            PA_Req = 0x0A,
            PaResponse = 0x0B,

            SessionStartRequest = 0x10,
            SessionStartResponse = 0x11,
            SessionData = 0x12,

            FamilyIdentityRequest = 0x20,
            FamilyIdentityResponse = 0x21,
            FamilyIdentityUpdate = 0x22,
        }
    }
}
