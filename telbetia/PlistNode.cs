using System.Collections.Generic;
using System.Text;

namespace telbetia
{
    /// <summary>
    /// Base of the property-list object tree; leaves print through ToString.
    /// </summary>
    internal abstract class PlistNode
    {
        public abstract bool Equals(PlistNode other);

        public virtual string FormatTree(int indentation)
        {
            return new string(' ', indentation) + ToString() + "\n";
        }
    }

    /// <summary>
    /// String-keyed dictionary that keeps its keys in insertion order; a missing key reads as null.
    /// </summary>
    internal sealed class PlistDictionary : PlistNode
    {
        readonly Dictionary<string, PlistNode> items = new Dictionary<string, PlistNode>();
        readonly List<string> keys = new List<string>();

        public PlistNode this[string key]
        {
            get
            {
                PlistNode value;
                return items.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                if (!items.ContainsKey(key))
                    keys.Add(key);
                items[key] = value;
            }
        }

        public List<string> Keys()
        {
            return new List<string>(keys);
        }

        public int Count()
        {
            return keys.Count;
        }

        public override string FormatTree(int indentation)
        {
            var output = new StringBuilder();
            foreach (var key in keys)
            {
                var value = items[key];
                if (value is PlistDictionary || value is PlistArray)
                {
                    output.AppendFormat("{0} {1}:\n", new string(' ', indentation), key);
                    output.Append(value.FormatTree(indentation + 2));
                    continue;
                }
                output.AppendFormat("{0} {1} => '{2}'\n", new string(' ', indentation), key, value);
            }
            return output.ToString();
        }

        public override bool Equals(PlistNode other)
        {
            var map = other as PlistDictionary;
            if (map == null || map.Count() != Count())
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
}
