/*
 * Reads a node's text by XPath, returning a caller-supplied fallback when no node matches.
 */
using System.Xml;

namespace Common.Torteno.Utilities
{
	public class XmlUtilities
	{
		public static string GetSafeXmlValue(XmlNode xml, string xPath, string safeValue)
		{
			XmlNode node = xml.SelectSingleNode(xPath);
			if (node == null)
			{

				return safeValue;
			}
			return node.InnerText;
		}
	}
}
