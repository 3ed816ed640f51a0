using System;

namespace telbetia
{
    internal sealed class OpackException : Exception
    {
        public OpackException(byte type, string message)
            : base(string.Format("{0} (type 0x{1:X2})", message, type))
        {
        }
    }
}
