using System;
using System.Collections.Generic;
using System.Text;

namespace telbetia
{
    /// <summary>
    /// Base of the property-list object tree; leaves print through ToString.
    /// </summary>
    internal abstract class OpackNode
    {
        public abstract bool Equals(OpackNode other);

        public virtual string FormatTree(int indentation)
        {
            return new string(' ', indentation) + ToString() + "\n";
        }
    }

    /// <summary>
    /// String-keyed dictionary that keeps its keys in insertion order; a missing key reads as null.
    /// </summary>
    internal sealed class OpackMap : OpackNode
    {
        readonly Dictionary<string, OpackNode> items = new Dictionary<string, OpackNode>();
        readonly List<string> keys = new List<string>();

        public OpackNode this[string key]
        {
            get
            {
                OpackNode value;
                return items.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                if (!items.ContainsKey(key))
                    keys.Add(key);
                items[key] = value;
            }
        }

        public List<string> ij()
        {
            return new List<string>(keys);
        }

        public int f()
        {
            return keys.Count;
        }

        public override string FormatTree(int indentation)
        {
            var output = new StringBuilder();
            foreach (var key in keys)
            {
                var value = items[key];
                if (value is OpackMap || value is OpackContainer)
                {
                    output.AppendFormat("{0} {1}:\n", new string(' ', indentation), key);
                    output.Append(value.FormatTree(indentation + 2));
                    continue;
                }
                output.AppendFormat("{0} {1} => '{2}'\n", new string(' ', indentation), key, value);
            }
            return output.ToString();
        }

        public override bool Equals(OpackNode other)
        {
            var map = other as OpackMap;
            if (map == null || map.f() != f())
                return false;
            foreach (var key in keys)
            {
                var value = map[key];
                if (value == null || !value.Equals(items[key]))
                    return false;
            }
            return true;
        }
    }

    internal sealed class OpackException : Exception
    {
        public OpackException(byte type, string message)
            : base(string.Format("{0} (type 0x{1:X2})", message, type))
        {
        }
    }
}
