using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp.CrestronSockets;

namespace telbetia
{
    /// <summary>
    /// A multicast DNS packet. Queries are encoded with the owner records in DNSAnswers placed in
    /// the additional section; a decoded response keeps every record of every section in
    /// DNSAnswers, names uncompressed in wire form. PTR records are DataRecords with the target
    /// as Inner; A and TXT records are DataRecords with the data as Payload.
    /// </summary>
    internal sealed class DnsMessage
    {
        public List<DnsRecord> DNSQueries = new List<DnsRecord>();
        public List<DnsRecord> DNSAnswers = new List<DnsRecord>();

        public static bool ContainsBytes(byte[] buffer, int length, byte[] key)
        {
            for (var i = 0; i + key.Length <= length; i++)
            {
                var j = 0;
                while (j < key.Length && buffer[i + j] == key[j])
                    j++;
                if (j == key.Length)
                    return true;
            }
            return false;
        }

        public static byte[] EncodeDomainName(string name)
        {
            var output = new List<byte>();
            foreach (var label in name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                output.Add((byte)bytes.Length);
                output.AddRange(bytes);
            }
            output.Add(0);
            return output.ToArray();
        }

        static string NameText(byte[] name)
        {
            var labels = new List<string>();
            for (var i = 0; name[i] != 0; i += name[i] + 1)
                labels.Add(Encoding.UTF8.GetString(name, i + 1, name[i]));
            return string.Join(".", labels);
        }

        public byte[] EncodePacket()
        {
            var additional = 0;
            foreach (var record in DNSAnswers)
                additional += record is OptRecord ? 1 : 0;

            var output = new List<byte>();
            Write16(output, 0);
            Write16(output, 0);
            Write16(output, DNSQueries.Count);
            Write16(output, DNSAnswers.Count - additional);
            Write16(output, 0);
            Write16(output, additional);

            foreach (var query in DNSQueries)
            {
                output.AddRange(query.Name);
                Write16(output, (int)(query.Type == 0 ? RecordType.RR_PTR : query.Type));
                Write16(output, query.Class);
            }
            foreach (var record in DNSAnswers)
                if (!(record is OptRecord))
                    WriteRecord(output, record);
            foreach (var record in DNSAnswers)
                if (record is OptRecord)
                    WriteRecord(output, record);
            return output.ToArray();
        }

        static void WriteRecord(List<byte> output, DnsRecord record)
        {
            var set = record as OptRecord;
            output.AddRange(set != null ? new byte[] { 0 } : record.Name);
            Write16(output, (int)record.Type);
            Write16(output, record.Class);
            Write16(output, (int)(record.TimeToLive >> 16));
            Write16(output, (int)(record.TimeToLive & 0xFFFF));

            var data = new List<byte>();
            if (set != null)
            {
                foreach (var option in set.Options)
                {
                    Write16(data, option.Code);
                    Write16(data, option.Data.Length);
                    data.AddRange(option.Data);
                }
            }
            Write16(output, data.Count);
            output.AddRange(data);
        }

        static void Write16(List<byte> output, int value)
        {
            output.Add((byte)(value >> 8));
            output.Add((byte)value);
        }

        static int Read16(byte[] data, int position)
        {
            return (data[position] << 8) | data[position + 1];
        }

        /// <summary>
        /// Reads a name at position, following compression pointers, and moves position past it.
        /// </summary>
        static byte[] ReadName(byte[] data, int length, ref int position)
        {
            var output = new List<byte>();
            var at = position;
            var jumps = 0;
            while (true)
            {
                if (at >= length)
                    throw new FormatException("DNS name runs past the packet");
                var size = data[at];
                if ((size & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                        position = at + 2;
                    if (jumps > 64)
                        throw new FormatException("DNS name pointer loop");
                    at = ((size & 0x3F) << 8) | data[at + 1];
                    continue;
                }
                output.Add(size);
                if (size == 0)
                    break;
                output.AddRange(new ArraySegment<byte>(data, at + 1, size));
                at += size + 1;
            }
            if (jumps == 0)
                position = at + 1;
            return output.ToArray();
        }

        public bool DecodePacket(byte[] data, ushort length)
        {
            try
            {
                if (length < 12)
                    return false;
                var position = 12;
                for (var i = Read16(data, 4); i > 0; i--)
                {
                    var query = new DnsRecord(ReadName(data, length, ref position));
                    query.Type = (RecordType)Read16(data, position);
                    query.Class = (ushort)Read16(data, position + 2);
                    position += 4;
                    DNSQueries.Add(query);
                }

                for (var i = Read16(data, 6) + Read16(data, 8) + Read16(data, 10); i > 0; i--)
                {
                    var name = ReadName(data, length, ref position);
                    var type = (RecordType)Read16(data, position);
                    var recordClass = (ushort)Read16(data, position + 2);
                    var ttl = ((uint)Read16(data, position + 4) << 16) | (uint)Read16(data, position + 6);
                    var size = Read16(data, position + 8);
                    position += 10;
                    if (position + size > length)
                        return false;

                    DnsRecord record;
                    var at = position;
                    switch (type)
                    {
                        case RecordType.RR_PTR:
                            record = new DataRecord(name, new DnsRecord(ReadName(data, length, ref at)));
                            break;
                        case RecordType.Service:
                            at += 6;
                            var srv = new SrvRecord(name, (ushort)Read16(data, position + 4), ReadName(data, length, ref at));
                            srv.priority = (ushort)Read16(data, position);
                            srv.weight = (ushort)Read16(data, position + 2);
                            record = srv;
                            break;
                        default:
                            var payload = new DataRecord(name, null);
                            payload.Payload = new byte[size];
                            Array.Copy(data, position, payload.Payload, 0, size);
                            record = payload;
                            break;
                    }
                    record.Type = type;
                    record.Class = recordClass;
                    record.TimeToLive = ttl;
                    DNSAnswers.Add(record);
                    position += size;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        T Find<T>(RecordType type, string name) where T : DnsRecord
        {
            foreach (var record in DNSAnswers)
            {
                if (record.Type == type && record is T && string.Equals(NameText(record.Name), name, StringComparison.OrdinalIgnoreCase))
                    return (T)record;
            }
            return null;
        }

        /// <summary>
        /// The instance names that PTR records give for a service.
        /// </summary>
        public List<string> ServiceInstances(string service)
        {
            var instances = new List<string>();
            foreach (var record in DNSAnswers)
            {
                var pointer = record as DataRecord;
                if (pointer != null && record.Type == RecordType.RR_PTR && string.Equals(NameText(record.Name), service, StringComparison.OrdinalIgnoreCase))
                    instances.Add(NameText(pointer.Inner.Name));
            }
            return instances;
        }

        public bool ContainsService(string instance)
        {
            return Find<SrvRecord>(RecordType.Service, instance) != null;
        }

        public ushort ServiceIPPort(string instance)
        {
            var srv = Find<SrvRecord>(RecordType.Service, instance);
            return srv == null ? (ushort)0 : srv.port;
        }

        public IPAddress ServiceIPAddress(string instance)
        {
            var srv = Find<SrvRecord>(RecordType.Service, instance);
            var address = srv == null ? null : Find<DataRecord>(RecordType.A, NameText(srv.target));
            return address == null || address.Payload.Length != 4 ? null : new IPAddress(address.Payload);
        }

        public Dictionary<string, string> ServiceProperties(string instance)
        {
            var properties = new Dictionary<string, string>();
            var txt = Find<DataRecord>(RecordType.RR_TXT, instance);
            if (txt == null)
                return properties;
            for (var i = 0; i < txt.Payload.Length; i += txt.Payload[i] + 1)
            {
                var entry = Encoding.UTF8.GetString(txt.Payload, i + 1, Math.Min(txt.Payload[i], txt.Payload.Length - i - 1));
                var split = entry.IndexOf('=');
                if (entry.Length > 0)
                    properties[split < 0 ? entry : entry.Substring(0, split)] = split < 0 ? string.Empty : entry.Substring(split + 1);
            }
            return properties;
        }
    }

    /// <summary>
    /// The EDNS0 OPT record sent with a query, with its options.
    /// </summary>
    internal sealed class OptRecord : DnsRecord
    {
        public List<EdnsOption> Options = new List<EdnsOption>();

        public OptRecord(byte[] name)
            : base(name)
        {
            Type = RecordType.RR_OPT;
            Class = 1440;
            TimeToLive = 0;
        }
    }
}
