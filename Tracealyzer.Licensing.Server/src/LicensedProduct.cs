using System;

namespace Tracealyzer.Licensing.Server
{
	public class LicensedProduct
	{
		/// <summary>
		/// Identifies this entry of the licence set; the state file refers to products by it.
		/// </summary>
		public string EntryId { get; set; }

		public string Name { get; set; }

		public Guid ProductGuid { get; set; }

		public Guid EditionGuid { get; set; }

		/// <summary>
		/// How many seats of this entry may be issued at once.
		/// </summary>
		public int Slots { get; set; }

		public TimeSpan MinimumNodeLockTime { get; set; }

		/// <summary>
		/// The last day the product may be used, or null when it does not expire.
		/// </summary>
		public DateTime? ExpiresAfter { get; set; }
	}
}
