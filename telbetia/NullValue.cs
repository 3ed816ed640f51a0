using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace telbetia
{
    internal sealed class NullValue : PlistNode
    {
        public NullValue() { }

        public override string ToString()
        {
            return "Null";
        }

        public override bool Equals(PlistNode other)
        {
            var nul = other as NullValue;

            if (nul == null)
                return false;

            return true;
        }
    }
}
