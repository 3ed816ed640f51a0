/*
 * Pointer-type DNS record that wraps another record, created with a fixed lifetime and an empty
 * payload.
 */
namespace telbetia
{
	sealed class DataRecord : DnsRecord
	{

		public DnsRecord Inner;

		public byte[] Payload;

		public DataRecord(byte[] name, DnsRecord inner)
			: base(name)
		{

			base.Type = RecordType.RR_PTR;
			TimeToLive = 4500u;
			this.Inner = inner;
			this.Payload = new byte[0];
		}
	}
}
