using System;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// What a client asks for: a seat of a product, for a user on a node.
	/// </summary>
	public class LicenseRequest
	{
		public string User { get; set; }

		public string NodeId { get; set; }

		public string NodeHostName { get; set; }

		public Guid RequestedProductGuid { get; set; }

		/// <summary>
		/// Null when any edition of the product will do.
		/// </summary>
		public Guid? SpecificEditionGuid { get; set; }
	}
}
