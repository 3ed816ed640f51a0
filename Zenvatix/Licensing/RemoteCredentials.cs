using Newtonsoft.Json;

namespace Zenvatix.Licensing
{
	/// <summary>
	/// RemoteDevice credentials describes a remote control device that might be authorised to make licensed requests to a licensed device
	/// </summary>
	public class RemoteCredentials
	{

		/// <summary>
		/// The licence key is blank until issued
		/// </summary>
		string _licenceKey = string.Empty;
		/// <summary>
		/// Name
		/// </summary>
		/// <value>The name.</value>
		[JsonProperty("name")]
		public string Name { get; set; }
		/// <summary>
		/// GUID
		/// </summary>
		/// <value>The GUID.</value>
		[JsonProperty("guid")]
		public string GUID { get; set; }
		/// <summary>
		/// The public key used to confirm identity
		/// </summary>
		/// <value>The public key.</value>
		[JsonProperty("publicKey")]
		public string PublicKey { get; set; }
		/// <summary>
		/// The licence key; a stored value of "---" reads as empty
		/// </summary>
		/// <value>The licence key.</value>
		[JsonProperty("licenceKey")]
		public string LicenceKey
		{
			get {

				// The "---" marker is kept as stored and only hidden on read, so serialising
				// writes "---" back out while callers see an empty key.
				if (_licenceKey == "---")
				{
					return string.Empty;
				}

				return _licenceKey;
			}
			// Any value is stored as given, including null, which the getter then returns as null
			// rather than empty.
			set { _licenceKey = value; }
		}
	}
}
