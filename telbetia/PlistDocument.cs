namespace telbetia
{
    internal sealed class PlistDocument
    {
        OpackMap _jsonObject;

        public PlistDocument()
        {
            _jsonObject = new OpackMap();
        }

        public PlistDocument(OpackMap obj)
        {
            _jsonObject = obj;
        }

        public OpackMap GetRoot() { return _jsonObject; }

        public OpackNode this[string key]
        {
            get
            {
                return _jsonObject[key];
            }

            set
            {
                _jsonObject[key] = value;
            }
        }

        public override string ToString()
        {
            return _jsonObject.FormatTree(0);
        }
    }
}
