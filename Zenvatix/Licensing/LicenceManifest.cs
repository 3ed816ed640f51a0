using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenvatix.Licensing
{
	/// <summary>
	/// Licence manifest.
	/// </summary>
	public class LicenceManifest
	{
		/// <summary>
		/// Gets or sets the client.
		/// </summary>
		/// <value>The client.</value>
		[JsonProperty("client")]
		public ClientCredentials Client { get; set; }

		/// <summary>
		/// Gets or sets the remotes.
		/// </summary>
		/// <value>The remotes.</value>
		[JsonProperty("devices")]
		public List<RemoteCredentials> Devices { get; set; }

		/// <summary>
		/// Finds a device by name, ignoring case.
		/// </summary>
		/// <returns>The matching device, or null.</returns>
		/// <param name="name">Name.</param>
		internal RemoteCredentials FindDevice(string name)
		{
			// Both names are lowered before comparing, so a null Name on any listed device, or a
			// null argument, throws instead of matching. With duplicate names the first device in
			// list order wins.
			return Devices.Find(f => f.Name.ToLower() == name.ToLower());
		}

		/// <summary>
		/// Gets or sets the modules.
		/// </summary>
		/// <value>The modules.</value>
		[JsonProperty("modules")]
		public List<ModuleCredentials> Modules { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="Zenvatix.Licensing.LicenceManifest"/> class.
		/// </summary>
		public LicenceManifest()
		{
			// All three members start non-null so a fresh manifest can be searched and added to at
			// once; a deserialised manifest only keeps that if the JSON supplies them.
			Client = new ClientCredentials();
			Devices = new List<RemoteCredentials>();
			Modules = new List<ModuleCredentials>();
		}

	}

}
