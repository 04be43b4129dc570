using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;


namespace HUMS.Common {
/// <summary>
/// The XML_Utility class is a collection of unique functions that handle XML to HUMS data conversions.
/// </summary>
public class XML_Utility {

	/// <summary>
	/// Load an XmlDocument from the file.
	/// </summary>
	/// <param name="filename">the name of the file to open and read</param>
	/// <returns>XmlDocument of the contents of the file</returns>
	public XmlDocument XML_LoadDocumentFromFile(string filename) {
		XmlDocument retDoc = new XmlDocument();
		// Keeping whitespace nodes means a document saved again keeps its original layout.
		retDoc.PreserveWhitespace = true;
		XmlReaderSettings settings = new XmlReaderSettings();
		settings.ConformanceLevel = ConformanceLevel.Document;
		settings.IgnoreWhitespace = false;
		settings.IgnoreComments = false;
		settings.Schemas = null;
		settings.ValidationType = ValidationType.None;
		XmlReader r = null;
		// The reader is created outside the try, so a missing or unreadable file throws here and r
		// is never assigned. Default reader settings refuse a DOCTYPE, so such files fail in Load.
		r = XmlReader.Create(filename, settings);
		try {
			retDoc.Load(r);
		}
		catch(Exception ex) {
			throw ex;
		}
		finally {
			// Closes the file whether or not Load succeeded.
			if (r != null) r.Close();
		}
		return retDoc;
	}

	/// <summary>
	/// Load an XmlDocument from the string buffer.
	/// </summary>
	/// <param name="xmlStringFragment">the xml text to parse</param>
	/// <returns>XmlDocument of the string buffer</returns>
	public XmlDocument XML_LoadDocumentFromString(string xmlStringFragment) {

		XmlDocument retDoc = new XmlDocument();
		retDoc.PreserveWhitespace = true;
		try {
			// An empty string returns a document with no root element, not null. Malformed text,
			// or null input, returns null through the catch.
			if (xmlStringFragment != String.Empty) {
				retDoc.LoadXml(xmlStringFragment);
			}
		}
		catch (Exception) {
			retDoc = null;
		}
		return retDoc;
	}


	/// <summary>
	/// Get a string from an XmlNode's attribute
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <param name="name">the name of the string attribute</param>
	/// <returns>a string</returns>
	public string GetXmlNodeAttributeString(XmlNode node, string name) {
		string retVal = String.Empty;
		try {
			// A missing attribute or null node throws inside the try, so callers get an empty
			// string and cannot tell it apart from an empty attribute.
			retVal = node.Attributes[name].Value;
		}
		catch(Exception) {
			retVal = String.Empty;
		}
		return retVal;
	}


	/// <summary>
	/// Get a 32bit wide integer from an XmlNode's attribute
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <param name="name">the name of the UINT32 attribute</param>
	/// <returns>a UINT32</returns>
	public uint GetXmlNodeAttributeInt32(XmlNode node, string name) {
		string val = String.Empty;
		uint retVal = 0;
		try {
			val = node.Attributes[name].Value;
			if (val.CompareTo(String.Empty) != 0) {
				// Returns 0 when the attribute is missing, empty, negative, non-numeric or above
				// uint.MaxValue, so a stored 0 is indistinguishable from failure.
				retVal = uint.Parse(val);
			}
		}
		catch (Exception) {
			retVal = 0;
		}
		return retVal;
	}


	/// <summary>
	/// Get a 16bit wide integer from an XmlNode's attribute
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <param name="name">the name of the UINT16 attribute</param>
	/// <returns>a UINT16</returns>
	public UInt16 GetXmlNodeAttributeInt16(XmlNode node, string name) {
		string val = String.Empty;
		UInt16 retVal = 0;
		try {
			val = node.Attributes[name].Value;
			if (val.CompareTo(String.Empty) != 0) {
				// The range is 0 to 65535. "70000" falls back to 0 through the catch.
				retVal = UInt16.Parse(val);
			}
		}
		catch (Exception) {
			retVal = 0;
		}
		return retVal;
	}


	/// <summary>
	/// Get a 64bit wide floating point double from an XmlNode's attribute
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <param name="name">the name of the double attribute</param>
	/// <returns>a double</returns>
	public double GetXmlNodeAttributeDouble(XmlNode node, string name) {
		string val = String.Empty;
		double retVal = 0.0;
		try {
			val = node.Attributes[name].Value;
			if (val.CompareTo(String.Empty) != 0) {
				// The invariant culture always reads '.' as the decimal point. ',' is taken as a
				// group separator, so "1,5" reads as 15.
				retVal = double.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
			}
		}
		catch (Exception) {
			retVal = 0.0;
		}
		return retVal;
	}


	/// <summary>
	/// Get a text string from an XmlNode's value
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <returns>string</returns>
	public string GetXmlNodeValueString(XmlNode node) {
		string retVal = String.Empty;
		try {
			// InnerText joins the text of all descendant nodes, not only the node's own text.
			retVal = node.InnerText;
		}
		catch (Exception) {
			retVal = String.Empty;
		}
		return retVal;
	}


	/// <summary>
	/// Get a 64bit wide floating point double from an XmlNode's value
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <returns>a double</returns>
	public double GetXmlNodeValueDouble(XmlNode node) {
		string val = String.Empty;
		double retVal = 0.0;
		try {
			val = node.InnerText;
			if (val.CompareTo(String.Empty) != 0) {
				retVal = double.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
			}
		}
		catch (Exception) {
			retVal = 0.0;
		}
		return retVal;
	}


	/// <summary>
	/// Get a 32bit wide integer from an XmlNode's value
	/// </summary>
	/// <param name="node">XmlNode to search</param>
	/// <returns>an int</returns>
	public int GetXmlNodeValueInt32(XmlNode node) {
		string val = String.Empty;
		int retVal = 0;
		try {
			val = node.InnerText;
			if (val.CompareTo(String.Empty) != 0) {
				// Parses with the current culture, unlike the double readers. Any failure gives 0.
				retVal = int.Parse(val);
			}
		}
		catch (Exception) {
			retVal = 0;
		}
		return retVal;
	}
}     // public class XML_Utility
}
