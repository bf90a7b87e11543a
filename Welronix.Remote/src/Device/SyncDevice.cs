/*
 * Describes a device that syncs with the server and converts it to and from a "syncdevice" XML
 * element. The device carries identifiers, hardware and software details, sync timestamps, an
 * access state, and wipe and validation flags. Almost every field is an attribute with a short
 * name, while identity is written as a CDATA child element and read back as inner text. The
 * properties are plain accessors with no checks, so XmlWrite and XmlRead alone decide how each
 * field is stored.
 */
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.Device
{
	public class SyncDevice : IXmlReadWrite
	{
        public static string XMLNODENAME = "syncdevice";
		string id;
		string identity;
        string guid;
        string provider;
        string imei;
        string type;
        string useragent;
        string os;
        string op;
        long firstsync;
        long lastsync;
        long lastsyncattempt;
        string accessState;
        bool validate;
        /// <summary>
        /// Defaults to true, and XmlRead also falls back to true when the attribute is missing, so
        /// wipe support is assumed unless the XML says otherwise.
        /// </summary>
        bool wipe = true;

        /// <summary>
        /// Only the id is set, so every other string stays null and the numbers and validate stay
        /// at zero or false until their properties are set.
        /// </summary>
        public SyncDevice(string id)
		{
			this.id = id;
        }

        /// <summary>
        /// Field initializers run before this body, so wipe is already true when XmlRead starts;
        /// throws if the element is not named "syncdevice".
        /// </summary>
        public SyncDevice(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new System.Exception("Failed to read XmlNode!");
        }

        public override string ToString()
        {
            // Formats as id(imei:... ua:...), passing each of the three fields through NotNull
            // first.
            return string.Format("{0}(imei:{1} ua:{2})", id.NotNull(), imei.NotNull(), useragent.NotNull());
        }

        #region Properties
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public string Identity
        {
            get { return identity; }
            set { identity = value; }
        }
        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }
        public bool Validate
        {
            get { return validate; }
            set { validate = value; }
        }
        public string Provider
        {
            get { return provider; }
            set { provider = value; }
        }
        public string Imei
        {
            get { return imei; }
            set { imei = value; }
        }
        public string Type
        {
            get { return type; }
            set { type = value; }
        }
        public string AccessState
        {
            get { return accessState; }
            set { accessState = value; }
        }
        public string UserAgent
        {
            get { return useragent; }
            set { useragent = value; }
        }
        public string OperatingSystem
        {
            get { return os; }
            set { os = value; }
        }
        public string MobileOperator
        {
            get { return op; }
            set { op = value; }
        }
        public bool IsWipeSupported
        {
            get { return wipe; }
            set { wipe = value; }
        }
        public long FirstSync
        {
            get { return firstsync; }
            set { firstsync = value; }
        }
        public long LastSync
        {
            get { return lastsync; }
            set { lastsync = value; }
        }
        public long LastSyncAttempt
        {
            get { return lastsyncattempt; }
            set { lastsyncattempt = value; }
        }
        #endregion

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement devicenode = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, devicenode, "id", this.id);
            XmlHelper.AppendAttribute(doc, devicenode, "guid", guid.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "provider", provider.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "imei", imei.NotNull());
            // The attribute names are abbreviated: dt holds Type, ua UserAgent, op MobileOperator,
            // fsync, lsync and async the three sync times, and astate AccessState. XmlRead uses
            // the same names, so both methods must change together.
            XmlHelper.AppendAttribute(doc, devicenode, "dt", type.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "ua", useragent.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "os", os.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "op", op.NotNull());
            // bool.ToString writes "True" or "False", and wipe and validate are read back from
            // that text.
            XmlHelper.AppendAttribute(doc, devicenode, "wipe", this.wipe.ToString());
            // The three sync times are written as plain integer text, and XmlRead reads them back
            // as longs.
            XmlHelper.AppendAttribute(doc, devicenode, "fsync", this.firstsync.ToString());
            XmlHelper.AppendAttribute(doc, devicenode, "lsync", this.lastsync.ToString());
            XmlHelper.AppendAttribute(doc, devicenode, "async", lastsyncattempt.ToString());
            XmlHelper.AppendAttribute(doc, devicenode, "astate", accessState.NotNull());
            XmlHelper.AppendAttribute(doc, devicenode, "validate", validate.ToString());
            // Identity goes into a CDATA section, so characters such as < and & need no escaping,
            // and XmlRead takes it back as the element's inner text.
            XmlHelper.AppendElementCDATA(doc, devicenode, "identity", identity);

            return devicenode;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                 id = XmlHelper.GetAttribute(node, "id");
                 // Only guid passes an explicit empty-string fallback; the other string attributes
                 // use the helper's two-argument form.
                 guid = XmlHelper.GetAttribute(node, "guid", "");
                 provider = XmlHelper.GetAttribute(node, "provider");
                 imei = XmlHelper.GetAttribute(node, "imei");
                 type = XmlHelper.GetAttribute(node, "dt");
                 useragent = XmlHelper.GetAttribute(node, "ua");
                 os = XmlHelper.GetAttribute(node, "os");
                 op = XmlHelper.GetAttribute(node, "op");
                 // A missing wipe attribute falls back to true, matching the field initializer.
                 wipe = XmlHelper.GetAttributeAsBool(node, "wipe", true);
                 firstsync = XmlHelper.GetAttributeAsLong(node, "fsync");
                 lastsync = XmlHelper.GetAttributeAsLong(node, "lsync");
                 lastsyncattempt = XmlHelper.GetAttributeAsLong(node, "async");
                 accessState = XmlHelper.GetAttribute(node, "astate");
                 validate = XmlHelper.GetAttributeAsBool(node, "validate");
                 identity = XmlHelper.GetElementInnerText(node, "identity");
                
                return true;
            }

            return false;
        }
        #endregion

 
	}

}
