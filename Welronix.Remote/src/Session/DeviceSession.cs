/*
 * DeviceSession keeps the identity and connection details of one remote device session, along with
 * the times of its last ping and last command. An instance comes from Create, which assigns a new
 * GUID session id and a start time. It can also be rebuilt from a "devicesession" XML element or
 * from binary serialization data, and it writes itself back to both formats under the same short
 * keys. Equality and hashing use the session id, imei and user agent, while GetUniqueKey combines
 * the immutable unique id, host and user agent. The locked members guard their reads and writes
 * with classLock; plain property accessors take no lock.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Data;

using Welronix.Xml;
using Welronix.Remote.Device;
using Welronix.Util;
using Welronix.Common;

namespace Welronix.Remote.Session
{
    /// <summary>
    /// Because the class implements ISerializable, the formatter calls GetObjectData when writing
    /// and the protected SerializationInfo constructor when reading, so the two must use the same
    /// key names.
    /// </summary>
    [Serializable()]
    public class DeviceSession : ISerializable, IDeviceSession, IXmlReadWrite
    {
        private string imei, oemid; // 2 identifiers for the device.
        private string deviceName;  //maybe a device model.
        /// <summary>
        /// The public constructor leaves clientSessionId null. It is filled only by Create,
        /// XmlRead, deserialization or the property.
        /// </summary>
        private string clientSessionId;
        private string sessionId;
        /// <summary>
        /// deviceKey is set only by Create. Neither XmlWrite nor GetObjectData stores it, so it is
        /// null after a round trip through either format.
        /// </summary>
        private string deviceKey;
        private string deviceProfileId;
        private string domain;
        private string host;
        private string userAgent;
        /// <summary>
        /// immutableUniqueId is the first part of the key built by GetUniqueKey, not imei.
        /// </summary>
        private string immutableUniqueId;

        /// <summary>
        /// startTime is not persisted by either format, so a rebuilt session has DateTime's default
        /// value here.
        /// </summary>
        private DateTime startTime;

        private CellularNetworkType ntype;
        private DeviceSupport supports;

        public static DeviceSession Create(string domain, string clientSessionId, string immutableUniqueId,
            string imei, string oemid, string deviceName, string deviceKey, string deviceHost, string userAgent, string deviceProfileId) {
            // Create passes an empty engine version and a freshly generated GUID string as
            // sessionId. Each call therefore yields a session that Equals no earlier one, even for
            // the same device.
            return new DeviceSession(domain, immutableUniqueId,imei, oemid, deviceName, StringUtil.GuidToString(Guid.NewGuid()), deviceHost, "", 
                    userAgent, deviceProfileId)
            {
                // In this object initializer, the left-hand names are the fields and the
                // right-hand names are Create's parameters.
                deviceKey = deviceKey,
                clientSessionId = clientSessionId,
                startTime = DateTime.Now
            };
        }

        /// <summary>
        /// Zero in either SafeLong means "never recorded", and the diff methods then return 0
        /// instead of a huge age.
        /// </summary>
        Welronix.Util.SafeLong time = new Welronix.Util.SafeLong(0);
        Welronix.Util.SafeLong lastCmdTime = new Welronix.Util.SafeLong(0);

        private string engineVersion = "";
        private Object classLock = new Object();
        /// <summary>
        /// Only oemid is normalized with NotNull here. clientSessionId, deviceKey and startTime
        /// keep their defaults until set separately.
        /// </summary>
        public DeviceSession(string domain, string immutableUniqueId, string imei, string oemid, string deviceName, string sessionId, string deviceHost, string engineVersion, string userAgent, string deviceProfileId)
        {
            this.domain = domain;
            this.immutableUniqueId = immutableUniqueId;
            this.imei = imei;
            this.oemid = StringUtil.NotNull(oemid);
            this.deviceProfileId = deviceProfileId;
            this.deviceName = deviceName;
            this.sessionId = sessionId;
            this.host = deviceHost;
            this.engineVersion = engineVersion;
            this.userAgent = userAgent;
        }

        /// <summary>
        /// This constructor throws when XmlRead returns false, which happens when the node's name
        /// is not XMLNODENAME.
        /// </summary>
        public DeviceSession(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        // The special constructor is used to deserialize values.
        protected DeviceSession(SerializationInfo info, StreamingContext context)
        {
            // These keys are read outside the try block. If any of them is absent, deserialization
            // fails with the exception from SerializationInfo.
            this.domain = info.GetString("domain");
            this.imei = info.GetString("did");
            this.sessionId = info.GetString("sid");
            this.clientSessionId = info.GetString("csid");
            this.host = info.GetString("host");
            this.engineVersion = info.GetString("ever");
            this.userAgent = info.GetString("ua");

            // These fields are read in order inside one try block, so the first missing key stops
            // the rest. For example, if "dpid" is absent, then oemid, supports and
            // immutableUniqueId also keep their defaults, and ntype keeps the value already read.
            try {
                this.ntype = (CellularNetworkType)info.GetInt32("ntype");
                this.deviceProfileId = info.GetString("dpid");
                this.oemid = info.GetString("oid");
                this.supports = (DeviceSupport)info.GetInt32("dsup");
                this.immutableUniqueId = info.GetString("imuid");

            } catch(Exception) {
                //do nothing.
            }

        }

        // Implement this method to serialize data. The method is called
        // on serialization.
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // deviceName, deviceKey, startTime, Time and LastCmdTime are not written, so none of
            // them survive binary serialization.
            info.AddValue("domain", this.domain);
            info.AddValue("did", this.imei);
            info.AddValue("oid", this.oemid);
            info.AddValue("sid", this.sessionId);
            info.AddValue("csid", this.clientSessionId);
            info.AddValue("host", this.host);
            info.AddValue("ever", this.engineVersion);
            // Enums are stored as int, matching the GetInt32 casts in the deserialization
            // constructor.
            info.AddValue("ntype", (int)this.NetworkType);

            info.AddValue("ua", this.userAgent);
            info.AddValue("dpid", StringUtil.NotNull(deviceProfileId));
            info.AddValue("dsup", (int)this.Supports);
            info.AddValue("imuid", this.immutableUniqueId);
        }

        public CellularNetworkType NetworkType
        {
            get
            {
                return this.ntype;
            }
            set
            {
                this.ntype = value;
            }
        }

        public DeviceSupport Supports {
            get
            {
                return supports;
            }

            set
            {
                this.supports = value;
            }
        }

        public string ImmutableUniqueId
        {
            get
            {
                return this.immutableUniqueId;
            }

            set
            {
                this.immutableUniqueId = value;
            }
        }

        /// <summary>
        /// GetPingTimeDiffInSeconds reads this value through DateTime.FromFileTime, so callers must
        /// store a Windows file time.
        /// </summary>
        public Int64 Time {
            get { return time.Value; }
            set { time.Value = value; }
        }

        public Int64 LastCmdTime {
            get { return lastCmdTime.Value; }
            set { lastCmdTime.Value = value; }
        }

        /// <summary>
        /// Gives compareTime minus the last ping in whole seconds, with the int cast truncating
        /// toward zero. For example, a ping at 10:00:00 compared with 10:01:30.9 gives 90. A ping
        /// later than compareTime gives a negative value.
        /// </summary>
        public int GetPingTimeDiffInSeconds(DateTime compareTime)
        {
            int diff = 0;
            if (time.Value > 0) {
                diff = (int)(compareTime.Subtract(DateTime.FromFileTime(time.Value)).TotalSeconds);
            }
            return diff;

        }

        /// <summary>
        /// Works the same way as GetPingTimeDiffInSeconds but uses lastCmdTime, which must also
        /// hold a Windows file time.
        /// </summary>
        public int GetLastCmdTimeDiffInSeconds(DateTime compareTime)
        {
            int diff = 0;
            if (lastCmdTime.Value > 0) {
                diff = (int)(compareTime.Subtract(DateTime.FromFileTime(lastCmdTime.Value)).TotalSeconds);
            }
            return diff;

        }

        /// <summary>
        /// DateTime.Now is local time, which matches DateTime.FromFileTime's local-time result, so
        /// both sides of the subtraction share a time base.
        /// </summary>
        public int GetSecondsSinceLastPing()
        {
            return GetPingTimeDiffInSeconds(DateTime.Now);
        }

        public int GetSecondsSinceLastCmd()
        {
            return GetLastCmdTimeDiffInSeconds(DateTime.Now);
        }

        /// <summary>
        /// StartTime is one of the few properties whose get and set take classLock.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                lock (classLock)
                {
                    return this.startTime;
                }
            }
            set
            {
                lock (classLock)
                {
                    this.startTime = value;
                }
            }
        }

        public string UserAgent
        {
            get
            {
                return userAgent;
            }
            set
            {
                this.userAgent = value;
            }
        }

        public string EngineVersion
        {
            get
            {
                return engineVersion;
            }
            set
            {
                this.engineVersion = value;
            }
        }

        public string Domain
        {
            get
            {
                return domain;
            }
            set
            {
                this.domain = value;
            }
        }

        public string Host {
            get
            {
                return host;
            }

            set
            {
                this.host = value;
            }
        }

	    public string SessionId
        {
            get
            {
                return sessionId;
            }
            set
            {
                this.sessionId = value;
            }
        }

        public string ClientSessionId
        {
            get
            {
                return clientSessionId;
            }
            set
            {
                this.clientSessionId = value;
            }
        }

        /// <summary>
        /// This property reads and writes the same imei field as the Imei property.
        /// </summary>
        [Obsolete("Use Imei property instead!")]
        public string DeviceId
        {
            get
            {
                return imei;
            }
            set
            {
                this.imei = value;
            }
        }

        public string Imei
        {
            get
            {
                return imei;
            }
            set
            {
                this.imei = value;
            }
        }

        public string Oemid
        {
            get
            {
                return oemid;
            }

            set
            {
                oemid = value;
            }
        }

        public string DeviceProfileId {
            get
            {
                return deviceProfileId;
            }

            set
            {
                this.deviceProfileId = value;
            }
        }

        public string DeviceName
        {
            get
            {
                return deviceName;
            }

            set
            {
                this.deviceName = value;
            }
        }

        public override string ToString()
        {
            string str;
            lock (classLock) {
                str = string.Format("{0}[imei={1},omeid={8}]({7})@{2}{3}_sid={4}_ever={5}_ua={6}",
                StringUtil.NotNull(deviceName),
                StringUtil.NotNull(imei),
                StringUtil.NotNull(host),
                ntype != CellularNetworkType.unknown ? string.Format("({0})", ntype.ToString()) : "",
                StringUtil.NotNull(sessionId),
                StringUtil.NotNull(engineVersion), 
                StringUtil.NotNull(userAgent), 
                StringUtil.NotNull(domain),
                 StringUtil.NotNull(oemid)
                );
            }
            return str;
        }

        /// <summary>
        /// Equality uses only sessionId, imei and userAgent; a null or non-DeviceSession obj is
        /// never equal. A null sessionId or imei on this instance, or a null userAgent, throws.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // Only this instance's classLock is held, so d's fields are read without d's lock.
            bool ret = false;
            lock (classLock) {
                DeviceSession d = obj as DeviceSession;

                //NOTE: this equals method should be sync'ed with the GetHashCode, at least in terms of
                //the fields that might be used in our code.

                if (d != null &&
                    sessionId.Equals(d.sessionId) &&
                    imei.Equals(d.imei) &&
                    userAgent.Equals(d.userAgent))
                {

                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Equal sessions have the same imei, sessionId and userAgent, so they produce the same
        /// sum. userAgent goes through NotNull here, but a null imei or sessionId throws.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode;
            lock (classLock) {
                //NOTE: this method should be sync'ed with the Equals, at least in terms of
                //the fields that might be used in our code.
                hashCode = imei.GetHashCode() + sessionId.GetHashCode()
                         + StringUtil.NotNull(userAgent).GetHashCode();
            }
            return hashCode;

        }

        /// <summary>
        /// The static overload's first parameter is named imei, but this call passes
        /// immutableUniqueId. For example, imuid "A", host "h" and a null user agent give "A@h()".
        /// </summary>
        public string GetUniqueKey()
        {
            string key;
            lock (classLock) {
                key = GetUniqueKey(immutableUniqueId, host, userAgent);
            }
            return key;
        }

        /// <summary>
        /// A session counts as valid only when sessionId, imei and host all pass
        /// StringUtil.HasContent. The other fields are not checked.
        /// </summary>
        public bool IsValid()
        {
            bool ret = false;
            lock (classLock) {
                if (StringUtil.HasContent(sessionId) && StringUtil.HasContent(imei) && StringUtil.HasContent(host))
                {
                    ret = true;
                }
            }
            return ret;
        }

        public static string GetUniqueKey(string imei, string host, string ua)
        {
            return string.Format("{0}@{1}({2})", imei, host, StringUtil.NotNull(ua));
        }

        #region IXmlReadWrite Members
        /// <summary>
        /// The same static field names the element in XmlWrite and is the name XmlRead requires, so
        /// changing it affects both directions and existing documents.
        /// </summary>
        public static string XMLNODENAME = "devicesession";

        public string XmlNodeName
        {
            get
            {
                return DeviceSession.XMLNODENAME;
            }
        }

        /// <summary>
        /// ntype and supports are written as enum names, which XmlRead parses back by name.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement wnode = doc.CreateElement(DeviceSession.XMLNODENAME);
            lock (classLock) {
                // Each attribute name here must match the one read in XmlRead, or the value is
                // lost on reload.
                XmlHelper.AppendAttribute(doc, wnode, "did", imei); //did is still needed for backward compatibility.
                XmlHelper.AppendAttribute(doc, wnode, "oid", StringUtil.NotNull(oemid));
                XmlHelper.AppendAttribute(doc, wnode, "dname", deviceName);
                XmlHelper.AppendAttribute(doc, wnode, "sid", sessionId);
                XmlHelper.AppendAttribute(doc, wnode, "csid", clientSessionId);
                XmlHelper.AppendAttribute(doc, wnode, "host", host);
                XmlHelper.AppendAttribute(doc, wnode, "domain", domain);
                XmlHelper.AppendAttribute(doc, wnode, "ntype", ntype.ToString());
                XmlHelper.AppendAttribute(doc, wnode, "ua", userAgent);
                XmlHelper.AppendAttribute(doc, wnode, "ever", engineVersion);

                XmlHelper.AppendAttribute(doc, wnode, "dpid", StringUtil.NotNull(deviceProfileId));
                XmlHelper.AppendAttribute(doc, wnode, "dsup", supports.ToString());
                XmlHelper.AppendAttribute(doc, wnode, "imuid", immutableUniqueId);
            }

            return wnode;
        }
   
        /// <summary>
        /// Returns false and changes nothing when the node name does not match. Time, LastCmdTime,
        /// startTime and deviceKey are never touched by this method.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(DeviceSession.XMLNODENAME))
            {
                lock (classLock) {
                    // The reads of "did", "oid", "sid", "csid", "host" and "domain" pass no
                    // default, so what a missing attribute yields depends on
                    // XmlHelper.GetAttribute.
                    imei = XmlHelper.GetAttribute(node, "did"); //did is still needed for backward compatibility.
                    oemid = XmlHelper.GetAttribute(node, "oid");
                    deviceName = XmlHelper.GetAttribute(node, "dname", "");
                    sessionId = XmlHelper.GetAttribute(node, "sid");
                    clientSessionId = XmlHelper.GetAttribute(node, "csid");
                    host = XmlHelper.GetAttribute(node, "host");
                    domain = XmlHelper.GetAttribute(node, "domain");
                    // Enum.Parse throws ArgumentException for a name that is not a
                    // CellularNetworkType member. Only a missing attribute falls back to unknown.
                    ntype = (CellularNetworkType)Enum.Parse(typeof(CellularNetworkType),
                        XmlHelper.GetAttribute(node, "ntype", CellularNetworkType.unknown.ToString()));
                    // A missing "ua" becomes "UNKNOWN", so Equals and GetHashCode do not meet a
                    // null user agent for sessions loaded this way.
                    userAgent = XmlHelper.GetAttribute(node, "ua", "UNKNOWN");
                    engineVersion = XmlHelper.GetAttribute(node, "ever", "");

                    deviceProfileId = XmlHelper.GetAttribute(node, "dpid", "");
                    immutableUniqueId = XmlHelper.GetAttribute(node, "imuid", "");
                    DeviceSupport sup;
                    // Unlike ntype, an unparseable "dsup" value leaves supports at its current
                    // value instead of throwing.
                    if (Enum.TryParse( XmlHelper.GetAttribute(node, "dsup", DeviceSupport.Unknown.ToString()),out sup)) {
                        supports = sup;
                    }

                }


                return true;
            }


            return false;
        }
        #endregion
    }
}
