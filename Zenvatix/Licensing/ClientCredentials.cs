using Newtonsoft.Json;

namespace Zenvatix.Licensing
{
	/// <summary>
	/// ClientCredentials describes the identity of a licence holder, i.e. a Device that runs the Licensable application
	/// </summary>
	public class ClientCredentials
	{
		/// <summary>
		/// guid
		/// </summary>
		/// <value>The GUID.</value>
		[JsonProperty("guid")]
		public string GUID { get; set; }
		/// <summary>
		/// privateKey
		/// </summary>
		/// <value>The private key.</value>
		[JsonProperty("privateKey")]
		public string PrivateKey { get; set; }
		/// <summary>
		/// mac
		/// </summary>
		/// <value>The address.</value>
		[JsonProperty("mac")]
		public string MAC { get; set; }
		/// <summary>
		/// ClientName
		/// </summary>
		[JsonProperty("clientName")]
		public string ClientName { get; set; }
	}
}
