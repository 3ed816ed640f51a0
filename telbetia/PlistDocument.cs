namespace telbetia
{
    internal sealed class PlistDocument
    {
        PlistDictionary _root;

        public PlistDocument()
        {
            _root = new PlistDictionary();
        }

        public PlistDocument(PlistDictionary obj)
        {
            _root = obj;
        }

        public PlistDictionary GetRoot() { return _root; }

        public PlistNode this[string key]
        {
            get
            {
                return _root[key];
            }

            set
            {
                _root[key] = value;
            }
        }

        public override string ToString()
        {
            return _root.FormatTree(0);
        }
    }
}
