namespace telbetia
{

	sealed class DnsRecordData
	{

		public ushort Port;

		public byte[] Data;

		public DnsRecordData(ushort port, byte[] data)
		{
			this.Port = port;
			this.Data = data;
		}
	}
}
