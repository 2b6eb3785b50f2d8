using System.Collections.Generic;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// The contents of the licence set file: the host the server may run on and the products it
	/// hands out seats of.
	/// </summary>
	public class LicenseSet
	{
		public HostData HostData { get; set; }

		public List<LicensedProduct> LicensedProducts { get; } = new List<LicensedProduct>();
	}
}
