/*
 * Ordered list node of a property-list tree. It holds child nodes, compares them element by
 * element and renders them as an indented tree in which nested arrays and dictionaries recurse.
 */
using System.Collections;
using System.Collections.Generic;

namespace telbetia
{
    sealed class PlistArray : PlistNode, IEnumerable<PlistNode>
    {
        protected List<PlistNode> items = new List<PlistNode>();

        public PlistArray() 
        {
        }

        public int Count()
        {
            return items.Count;
        }

        public PlistNode this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public void Add(PlistNode value)
        {
            items.Add(value);
        }

        public IEnumerator<PlistNode> GetEnumerator()
        {
            return new ListEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // We're printing the children, so no prefix on us.
            return "\n";
        }

        /// <summary>
        /// Each child gets a line with its index as two-digit hex, so the eleventh child prints as
        /// [0A]. Containers print their type name and recurse with two more spaces of indentation;
        /// leaves print their value in quotes.
        /// </summary>
        public override string FormatTree(int indentation)
        {
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            int num = 0;

            foreach (PlistNode obj in this.items)
            {
                if ((obj is PlistArray) || (obj is PlistDictionary))
                {
                    output.AppendFormat("{0} [{1:X02}] {2}:\n",
                        new string(' ', indentation),
                        num++,
                        obj.GetType().Name);
                    output.Append(obj.FormatTree(indentation + 2));
                    continue;
                }

                output.AppendFormat("{0} [{1:X02}] {2} => '{3}'\n",
                    new string(' ', indentation),
                    num++,
                    obj.GetType().Name,
                    obj.ToString());
            }

            return output.ToString();
        }

        /// <summary>
        /// Equal only to another array of the same length whose items are equal in the same order,
        /// using each item's own Equals.
        /// </summary>
        public override bool Equals(PlistNode other)
        {
            PlistArray ca = other as PlistArray;

            // Make sure we're a list
            if (ca == null)
                return false;
            // Make sure we have the same number of items
            if (ca.Count() != this.Count())
                return false;

            for (int i = 0; i < this.Count(); i++)
            {
                if (!items[i].Equals(ca[i]))
                    return false;
            }
            return true;
        }
    }
}
