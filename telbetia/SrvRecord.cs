using System;

#pragma warning disable 0419

namespace telbetia
{
    internal sealed class SrvRecord : DnsRecord
    {
        public ushort priority;
        public ushort weight;
        public ushort port;
        public byte[] data;

        public SrvRecord(byte[] query, ushort port, byte[] cname)
            : base(query)
        {
            // Defaults
            Type = RecordType.Service;
            Class = 0x8001;                 // Cache Flush
            // Per Protocol
            priority = 0;
            weight = 0;
            this.port = port;
            data = cname;
        }
    }
}
