using System;

namespace telbetia
{
    //************************************************************************************************************
    // Wraps a raw byte array value

    internal class ByteBuffer : PlistNode
    {
        // Contained value
        private byte[] data;

        public byte[] GetData() // Get
        {
            return data;
        }

        public void SetData(byte[] value) // Set
        {
            data = value;
        }

        ///*****************************************************

        // New from byte array
        public ByteBuffer(byte[] data)
        {
            this.SetData(data);
        }

        protected ByteBuffer()
        {
        }

        // New from part of an array, starting at offset with length bytes
        public ByteBuffer(byte[] source, long offset, int length)
        {
            this.SetData(new byte[length]);
            System.Array.Copy(source, (int)offset, this.GetData(), 0, length);
        }

        //*****************************************************

        /// <summary>
        /// Print as data of length with no contents
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return String.Format("Len[{0}]", this.GetData().Length);
        }

        /// <summary>
        /// Compare byte by byte with another byte buffer
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Equals(PlistNode other)
        {
            ByteBuffer buffer = other as ByteBuffer;

            if (buffer == null || this.GetData().Length != buffer.GetData().Length)
            {
                return false;
            }

            for (int index = 0; index < this.GetData().Length; index++)
            {
                if (this.GetData()[index] != buffer.GetData()[index])
                {
                    return false;
                }
            }

            return true;
        }
    }

    //*****************************************************
}
