namespace telbetia
{

	sealed class EdnsOption
	{

		public ushort Code;

		public byte[] Data;

		public EdnsOption(ushort code, byte[] data)
		{
			this.Code = code;
			this.Data = data;
		}
	}
}
