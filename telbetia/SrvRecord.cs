using System;

#pragma warning disable 0419

namespace telbetia
{
    internal sealed class SrvRecord : DnsRecord
    {
        public ushort priority;
        public ushort weight;
        public ushort port;
        public byte[] target;

        public SrvRecord(byte[] name, ushort port, byte[] target)
            : base(name)
        {
            // Defaults
            Type = RecordType.Service;
            Class = 0x8001;                 // Cache Flush
            // Per Protocol
            priority = 0;
            weight = 0;
            this.port = port;
            this.target = target;
        }
    }
}
