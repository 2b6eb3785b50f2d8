using System;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// A seat of a product held by one user on one node. Times are in UTC.
	/// </summary>
	public class IssuedLicense
	{
		public LicensedProduct IssuedProduct { get; set; }

		public string User { get; set; }

		public string Node { get; set; }

		public string NodeName { get; set; }

		public DateTime IssueTime { get; set; }

		public DateTime ReleaseTime { get; set; }

		public bool DisableAutoRenew { get; set; }
	}
}
