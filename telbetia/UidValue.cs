using System;
using System.Linq;
using Crestron.SimplSharp;  

namespace telbetia
{
    /// <summary>
    /// Represents an NSKeyedArchiver UID
    /// </summary>
    internal sealed class UidValue : ByteBuffer
    {
        /// <summary>
        /// Constructs a UID from an integer
        /// </summary>
        /// <param name="value">The integer to create a UID for (must not be more than 255)</param>
        public UidValue(int value) {
            if (value > 255)
            {
                throw new ArgumentOutOfRangeException("Unhandled value > 255");
            }
            SetData(new byte[] { (byte)value });
        }
        /// <summary>
        /// Constructs a UID from an unparsed binary PLIST source
        /// </summary>
        /// <param name="source">The PLIST source</param>
        /// <param name="offset">The stream offset the UID is located at</param>
        /// <param name="length">The size of the UID in bytes</param>
        /// <remarks>
        /// This constructor is called by the PLIST parser while parsing 
        /// binary PLIST data.
        /// </remarks>
        public UidValue(byte[] source, long offset, int length)
            : base(source, offset, length)
        {
        }

        /// <summary>
        /// Creates a <see cref="System.Int32"/> that is the integer value of this UID
        /// </summary>
        public int GetValue() {
            var value = 0;
            foreach (var b in base.GetData())
            {
                value <<= 8;
                value |= b;
            }
            return value;
        }
        public override string ToString()
        {
            return string.Format("[{0}]", GetValue());
        }
    }
}
