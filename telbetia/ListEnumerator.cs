using System.Collections;
using System.Collections.Generic;
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes

namespace telbetia
{
    internal sealed class ListEnumerator : IEnumerator<OpackNode>
    {
        private List<OpackNode> items;
        private int position = -1;
        public ListEnumerator(List<OpackNode> items)
        {
            this.items = items;
        }
        public OpackNode Current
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
