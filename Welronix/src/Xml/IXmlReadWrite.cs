using System.Xml;

namespace Welronix.Xml
{
	/// <summary>
	/// An object that writes itself to, and reads itself back from, one XML element.
	/// </summary>
	public interface IXmlReadWrite
	{
		string XmlNodeName { get; }
		XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt);
		bool XmlRead(XmlNode node);
	}

	/// <summary>
	/// What part of an object XmlWrite writes. Every member has its own value, so ToString gives
	/// back the name it was set with (Full and full are different members).
	/// </summary>
	public enum XmlWriteType
	{
		Default = 0,
		Normal,
		All,
		AllChildren,
		Basic,
		Backup,
		Broadcast,
		Complete,
		Config,
		DataOnly,
		ForClient,
		Full,
		Inner,
		Internal,
		Location,
		Minimal,
		Outer,
		Restore,
		SCHEMA,
		Simple,
		Statistics,
		StorageFile,
		ToDB,
		Type,
		Upload,
		XmlWriteType_ClientWrite,
		forCache,
		full,
		storage,
		user
	}
}
