using System.Xml;

namespace Tracealyzer.Licensing.Server
{
	public static class XmlHelper
	{
		public static XmlElement AddChildNode(XmlElement parent, string name)
		{
			var child = parent.OwnerDocument.CreateElement(name);
			parent.AppendChild(child);
			return child;
		}

		public static void AddChildNodeWithInnerText(XmlElement parent, string name, string text)
		{
			AddChildNode(parent, name).InnerText = text;
		}

		/// <summary>
		/// The text of the first child element with this name, or null when there is none.
		/// </summary>
		public static string GetChildText(XmlElement parent, string name)
		{
			return parent[name]?.InnerText;
		}
	}
}
