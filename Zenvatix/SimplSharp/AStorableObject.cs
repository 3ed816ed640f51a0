using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// OptOut serialises every public member, including StoreKey, unless it is marked JsonIgnore.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
	public abstract class  AStorableObject
	{
        private string _key;

        /// <summary>
        /// The key under which this storage object is persisted
        /// </summary>
        public string StoreKey
        {
            get { return _key; }
            set { _key = value;}
        }

        /// <summary>
        /// Subclasses must pass a key; no check here stops a null or empty one.
        /// </summary>
        public AStorableObject(string key)
        {
            StoreKey = key;
        }
	}
}
