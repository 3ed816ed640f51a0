namespace telbetia
{
	sealed class PacketBuffer : DnsRecord
	{

		public DnsRecord Inner;

		public byte[] Payload;

		public PacketBuffer(byte[] name, DnsRecord inner)
			: base(name)
		{

			base.Type = RecordType.RR_PTR;
			TimeToLive = 4500u;
			this.Inner = inner;
			this.Payload = new byte[0];
		}
	}
}
