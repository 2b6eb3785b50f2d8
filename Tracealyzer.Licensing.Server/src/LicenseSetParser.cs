/*
 * Turns a licence set XML file into a LicenseSet. HostData comes from fixed absolute paths, and
 * there is one LicensedProduct for each LicensedProduct element; every required value goes through
 * Required, which throws FormatException for an absent element.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// Reads a licence set file. ExpiresAfter is optional; a missing or malformed required value
	/// throws FormatException.
	/// </summary>
	public class LicenseSetParser
	{
		public LicenseSet ParseFile(string path)
		{
			var doc = new XmlDocument();
			doc.Load(path);

			var licenseSet = new LicenseSet();
			licenseSet.HostData = new HostData
			{
				HostName = Required(doc, "/LicenseSet/HostData/HostName"),
				BindAddress = Required(doc, "/LicenseSet/HostData/BindAddress"),
				Port = int.Parse(Required(doc, "/LicenseSet/HostData/Port"), CultureInfo.InvariantCulture)
			};

			// Paths below are relative to each product element. A file with no product elements
			// gives an empty product list.
			foreach (XmlElement productElem in doc.SelectNodes("/LicenseSet/LicensedProducts/LicensedProduct"))
			{
				var expiresAfter = XmlHelper.GetChildText(productElem, "ExpiresAfter");

				licenseSet.LicensedProducts.Add(new LicensedProduct
				{
					EntryId = Required(productElem, "EntryId"),
					Name = Required(productElem, "Name"),
					ProductGuid = Guid.Parse(Required(productElem, "ProductGuid")),
					EditionGuid = Guid.Parse(Required(productElem, "EditionGuid")),
					Slots = int.Parse(Required(productElem, "Slots"), CultureInfo.InvariantCulture),
					MinimumNodeLockTime = TimeSpan.Parse(Required(productElem, "MinimumNodeLockTime"), CultureInfo.InvariantCulture),
					ExpiresAfter = expiresAfter == null ? (DateTime?)null : DateTime.ParseExact(expiresAfter, "yyyy-MM-dd", CultureInfo.InvariantCulture)
				});
			}

			return licenseSet;
		}

		static string Required(XmlNode parent, string path)
		{
			// An element that is present but empty gives an empty string, which passes here and is
			// then rejected only by a parse call, such as int.Parse for Slots.
			return parent.SelectSingleNode(path)?.InnerText
				?? throw new FormatException("The licence set file has no " + path + ".");
		}
	}
}
