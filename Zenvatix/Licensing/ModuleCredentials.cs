using Newtonsoft.Json;

namespace Zenvatix.Licensing
{
	/// <summary>
	/// ModuleCredentials desribes a particular licence expressed by the LicenceKey attached to an app module
	/// </summary>
	public class ModuleCredentials
	{
		/// <summary>
		/// An ID that uniquely (within an Zenvatix licensable application) describes an application module.
		/// </summary>
		/// <value>The identifier.</value>
		[JsonProperty("id")]
		public string ModuleId { get; set; }
		/// <summary>
		/// The licence key attached to the module
		/// </summary>
		/// <value>The licence key.</value>
		[JsonProperty("licenceKey")]
		public string LicenceKey { get; set; }
	}

}
