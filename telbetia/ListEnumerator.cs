/*
 * Steps forward through a list of PlistNode items by index, reading the list it was given
 * directly. Reset returns to before the first item.
 */
using System.Collections;
using System.Collections.Generic;
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes

namespace telbetia
{
    internal sealed class ListEnumerator : IEnumerator<PlistNode>
    {
        private List<PlistNode> items;
        /// <summary>
        /// Starts at -1, so the first MoveNext lands on index 0. Current throws before that call
        /// and after the end.
        /// </summary>
        private int position = -1;
        public ListEnumerator(List<PlistNode> items)
        {
            this.items = items;
        }
        public PlistNode Current
        {
            get { return items[position]; }
        }
        object IEnumerator.Current
        {
            get { return Current; }
        }
        public void Dispose()
        {
        }
        public bool MoveNext()
        {
            position++;
            return position < items.Count;
        }
        public void Reset()
        {
            position = -1;
        }
    }
}
