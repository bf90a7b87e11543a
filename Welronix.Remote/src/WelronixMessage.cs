/*
 * Represents a remote message: routing fields (source, destination, id, reply id), a method name,
 * a message type, an XML data payload, a timestamp and an hour offset from UTC. Instances come
 * from constructors that chain down to the default one, which assigns a fresh id and the current
 * time, or from XML attributes or serialization info. They are written back as an XML string,
 * through an XmlWriter, or as a semicolon-separated SMS line. A reply built by CreateReplyMessage
 * swaps source and destination and carries this message's Id as its ReplyId. Result codes travel
 * in a payload/result element whose integer code attribute is cast to RemoteResult.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime;
using System.Security.Permissions;
using System.Text;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote
{
    [Serializable]
    public class WelronixMessage : ISerializable, IMessage, ICloneable
    {
        // STATIC STATEMENTS
        public static string XMLNODENAME = "message";

        #region Members

        private string id;
        /// <summary>
        /// Id of the message this one answers; it is set by the reply constructors, the rid
        /// attribute or the ReplyId property, and it is null otherwise.
        /// </summary>
        private string replyId;

        private string source;
        private string destination;
        private MessageType type;

        private string method;
        private string data;
        /// <summary>
        /// Holds DateTime.ToFileTime output, which is a UTC file time even though it is taken from
        /// the local clock.
        /// </summary>
        private long time;
        /// <summary>
        /// Holds only whole hours of the local UTC offset, so an offset of +5:30 is stored as 5.
        /// </summary>
        private int timebias;

        /// <summary>
        /// Set only by XmlRead when a payload/result element exists, and copied by Clone;
        /// GetObjectData does not serialize it, so it is lost across binary serialization.
        /// </summary>
        private RemoteResult mresult;
        private bool reply = true;

        #endregion

        // CONSTRUCTORS
        public WelronixMessage()
        {
            // Every message built through the parameterless constructor gets a new id, including
            // replies, which keep the original id in replyId instead.
            this.NewId();
            DateTime now = DateTime.Now;
            this.time = now.ToFileTime();
            // Hours drops the minutes part of the offset.
            this.timebias = TimeZone.CurrentTimeZone.GetUtcOffset(now).Hours;
        }

        /// <summary>
        /// Does not chain to the default constructor, so id and time come only from attributes
        /// present in the node; missing ones stay null or zero. Throws when the node is not named
        /// "message".
        /// </summary>
        public WelronixMessage(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// Type is fixed to Method and data to null; the longer constructors chain here and then
        /// override those fields.
        /// </summary>
        public WelronixMessage(string method, string source, string destination)
            : this()
        {
            this.type = MessageType.Method;

            this.method = method;
            this.source = source;
            this.destination = destination;
            this.data = null;
            this.reply = true;
        }
        public WelronixMessage(string method, string source, string destination, string data, bool reply)
            : this(method, source, destination)
        {
            this.type = MessageType.Method;

            this.data = data;
            this.reply = reply;
        }
        /// <summary>
        /// Used by CreateReplyMessage: the chain sets method, routing, data and reply, and then the
        /// type and replyId given here override the Method type set earlier.
        /// </summary>
        public WelronixMessage(string replyId, MessageType type, string method, string source, string destination, string data, bool reply)
            : this(method, source, destination, data, reply)
        {
            this.replyId = replyId;
            this.type = type;
        }
        /// <summary>
        /// Overrides the fresh id made by the default constructor, so an existing message's id can
        /// be restored.
        /// </summary>
        public WelronixMessage(string id, string replyId, MessageType type, string method, string source, string destination, string data, bool reply)
            : this(replyId, type, method, source, destination, data, reply)
        {
            this.id = id;
        }
        /// <summary>
        /// Deserialization constructor; the keys must stay identical to those written in
        /// GetObjectData. It does not run the default constructor, so mresult keeps its default
        /// value.
        /// </summary>
        protected WelronixMessage(SerializationInfo info, StreamingContext context)
        {
            this.id = info.GetString("id");
            this.replyId = info.GetString("rid");
            this.source = info.GetString("src");
            this.destination = info.GetString("dest");
            this.type = (MessageType)info.GetByte("type");
            this.method = info.GetString("method");
            this.data = info.GetString("data");
            this.reply = info.GetBoolean("reply");
            this.time = info.GetInt64("time");
            // When the "bias" entry is missing, GetInt32 throws a SerializationException; it is
            // swallowed so that timebias stays 0.
            try
            {
                this.timebias = info.GetInt32("bias");
            }
            catch (Exception) { }
        }
        //------------------------------------------------------
        #region Methods
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Each key here must match a read in the serialization constructor.
            info.AddValue("id", this.id);
            info.AddValue("rid", this.replyId);
            info.AddValue("src", this.source);
            info.AddValue("dest", this.destination);
            info.AddValue("type", (byte)this.type);
            info.AddValue("method", this.method);
            info.AddValue("data", this.data);
            info.AddValue("reply", this.reply);
            info.AddValue("time", this.time);
            info.AddValue("bias", this.timebias);
        }
        //------------------------------------------------------
        public void NewId()
        {
            this.id = StringUtil.GuidToString(Guid.NewGuid());
        }
        //------------------------------------------------------
        public bool XmlRead(string xml)
        {
            // LoadXml throws on malformed XML before XmlRead(XmlNode) is reached.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            return this.XmlRead(doc.DocumentElement);
        }
        //------------------------------------------------------
        public bool XmlRead(XmlNode node)
        {
            bool status = false;
            try
            {
                // The name match is case-sensitive; a node with another name returns false and
                // leaves all fields unchanged.
                if (node.Name.Equals(WelronixMessage.XMLNODENAME))
                {
                    XmlAttributeCollection attList = node.Attributes;
                    for (int i = 0; i < attList.Count; i++)
                    {
                        // Unknown attributes are ignored. "method" and "response" both set method
                        // and also decide the type, so when both are present the later one in
                        // document order wins. Bad boolean or number text makes Parse throw, and
                        // the exception leaves the method.
                        switch (attList[i].Name)
                        {
                            case ("method"):
                                this.type = MessageType.Method;
                                this.method = attList[i].Value;
                                break;
                            case ("response"):
                                this.type = MessageType.Response;
                                this.method = attList[i].Value;
                                break;
                            case ("id"):
                                this.id = attList[i].Value;
                                break;
                            case ("rid"):
                                this.replyId = attList[i].Value;
                                break;
                            case ("source"):
                                this.source = attList[i].Value;
                                break;
                            case ("dest"):
                                this.destination = attList[i].Value;
                                break;
                            case ("reply"):
                                this.reply = Boolean.Parse(attList[i].Value);
                                break;
                            case ("time"):
                                this.time = Int64.Parse(attList[i].Value);
                                break;
                            case ("bias"):
                                this.timebias = Int32.Parse(attList[i].Value);
                                break;
                        }
                    }

                    // Data becomes the inner XML of all children, so <message ...><payload><result
                    // code="3">x</result></payload></message> gives data "<payload>...</payload>"
                    // and mresult (RemoteResult)3.
                    if (node.HasChildNodes)
                    {
                        this.data = node.InnerXml;
                        // The path is relative to the message node, unlike the absolute path used
                        // by GetResult(XmlDocument).
                        XmlNode resultNode = node.SelectSingleNode("payload/result");
                        if (resultNode != null)
                        {
                            this.mresult = (RemoteResult)Int32.Parse(XmlHelper.GetAttribute(resultNode, "code"));
                        }
                    }

                    status = true;
                }
            }
            catch(Exception e)
            {
                throw e;
            }
            return status;
        }
        //------------------------------------------------------
        public string XmlWrite()
        {
            StringBuilder txt = new StringBuilder();

            if (this.type == MessageType.Method)
            {
                // Attribute values are formatted in as they are; bool.ToString gives "True", hence
                // ToLower.
                txt.AppendFormat("<message method=\"{0}\" source=\"{1}\" dest=\"{2}\" id=\"{3}\" reply=\"{4}\" time=\"{5}\" bias=\"{6}\">", this.method, this.source, this.destination, this.id, this.reply.ToString().ToLower(), this.time, this.timebias);
            }
            else if (this.type == MessageType.Response)
            {
                // Only the Response form carries rid; a type that is neither Method nor Response
                // gets no opening tag.
                txt.AppendFormat("<message response=\"{0}\" source=\"{1}\" dest=\"{2}\" id=\"{3}\" rid=\"{4}\" reply=\"{5}\" time=\"{6}\" bias=\"{7}\">", this.method, this.source, this.destination, this.id, this.replyId, this.reply.ToString().ToLower(), this.time, this.timebias);
            }

            // Data is appended raw after a newline, and the closing tag is always written.
            if (this.data != null)
                txt.Append("\n" + this.data);

            txt.Append("\n</message>");
            return txt.ToString();
        }

        /// <summary>
        /// Formats only the data payload, not the message element, so data must hold a
        /// single-rooted XML document.
        /// </summary>
        public string XmlPrettyWrite()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(this.data);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.OmitXmlDeclaration = true;
            settings.NewLineHandling = NewLineHandling.Replace;

            
            System.IO.StringWriter sw = new System.IO.StringWriter();
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                document.Save(xw);
                xw.Flush();
            }

            return sw.ToString();
        }
        /// <summary>
        /// Attribute values are escaped by the XmlWriter but data is written raw. Unlike the string
        /// form, every non-Response type is written with a method attribute. Always returns true.
        /// </summary>
        public bool XmlWrite(ref XmlWriter writer)
        {
            bool status = true;

            writer.WriteStartElement(WelronixMessage.XMLNODENAME);

            if (this.type == MessageType.Response)
            {
                writer.WriteAttributeString("response", this.method);
            }
            else
            {
                writer.WriteAttributeString("method", this.method);
            }

            writer.WriteAttributeString("source", this.source);
            writer.WriteAttributeString("dest", this.destination);
            writer.WriteAttributeString("id", this.id);

            if(this.type == MessageType.Response)
            writer.WriteAttributeString("rid", this.replyId);

            writer.WriteAttributeString("reply", this.reply.ToString().ToLower());
            writer.WriteAttributeString("time", this.time.ToString());
            writer.WriteAttributeString("bias", this.timebias.ToString());

            if (this.data != null)
                writer.WriteRaw(this.data);

            writer.WriteEndElement();

            return status;
        }

        public RemoteResult Result
        {
            get { return this.mresult; }
        }
        /// <summary>
        /// Parses data on every call; null data gives null, a null xpath gives the root element,
        /// and a path that does not match gives null.
        /// </summary>
        public XmlNode GetDataNode(string xpath)
        {
            XmlNode result = null;
            if (this.data != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(this.data);

                if (xpath == null)
                {
                    result = doc.DocumentElement;
                }
                else
                {
                    // The path is evaluated against the document, so absolute paths such as
                    // "/payload/result" work.
                    result = doc.SelectSingleNode(xpath);
                }
            }
            return result;
        }

        public string SmsWrite(string mdata)
        {
            // Example: destination "D1", method "ping", no data gives "$WELRONIX$;D1;ping;".
            return string.Format("$WELRONIX$;{0};{1};{2}", destination, method, (mdata != null ? mdata : ""));
        }
        //------------------------------------------------------
        public static string GetResultXML(RemoteResult r)
        {
            // The code attribute holds the enum's integer value and the text holds its name;
            // RemoteResult.Unknown gives the text "Unknown".
            string txt = "<result code=\"" + (int)r + "\">" + r.ToString() + "</result>";
            return txt;
        }
        public IMessage CreateReplyMessage(RemoteResult r)
        {
            // Wrapping the result in payload lets XmlRead and GetResult find payload/result in the
            // reply.
            return this.CreateReplyMessage("<payload>\n" + WelronixMessage.GetResultXML(r) + "</payload>");
        }
        public IMessage CreateReplyMessage(string data)
        {
            // Reply routing: source and destination swap, this.id becomes replyId, type is
            // Response and the reply flag is false.
            IMessage message = new WelronixMessage(this.id, MessageType.Response, this.method, this.destination, this.source, data, false);
            return message;
        }
        public IMessage CreateReplyMessage(string payload, RemoteResult r)
        {
            // The extra payload is placed after the result element inside the same payload
            // element.
            string data = "<payload>\n" + WelronixMessage.GetResultXML(r) + payload + "</payload>";
            IMessage message = new WelronixMessage(this.id, MessageType.Response, this.method, this.destination, this.source, data, false);
            return message;
        }
        #endregion

        #region Properties

        public string Source
        {
            get { return source; }
            set { this.source = value; }
        }
        public string Destination
        {
            get { return destination; }
            set { this.destination = value; }
        }
        public MessageType Type
        {
            get { return type; }
            set { this.type = value; }
        }
        public bool Reply
        {
            get { return this.reply; }
            set { this.reply = value; }
        }
        public string Method
        {
            get { return method; }
            set { this.method = value; }
        }
        public string Id
        {
            get { return id; }
            set { this.id = value; }
        }
        public string ReplyId
        {
            get { return replyId; }
            set { this.replyId = value; }
        }
        public string Data
        {
            get { return data; }
            set { this.data = value; }
        }
        public long Time
        {
            get { return time; }
        }
        public int TimeBias
        {
            get { return timebias; }
        }
        #endregion

        //------------------------------------------
        public override string ToString()
        {
            // For source "A", method "ping", destination "B", type Method and reply true, this
            // gives "A->ping->B_Method-True".
            return String.Format("{0}->{1}->{2}_{3}-{4}", source, method, destination, type.ToString(), reply);
        }

        public static RemoteResult GetResult(IMessage msg)
        {
            XmlDocument doc;
            return GetResult(msg, out doc);
        }

        /// <summary>
        /// LoadXml throws when Data is not well-formed XML; the parsed document is returned through
        /// doc so callers can read more of it.
        /// </summary>
        public static RemoteResult GetResult(IMessage msg, out XmlDocument doc)
        {
            doc = new XmlDocument();
            doc.LoadXml(msg.Data);
            return GetResult(doc);
        }

        public static RemoteResult GetResult(XmlDocument doc)
        {
            RemoteResult result = RemoteResult.Unknown;

            // The absolute path requires payload to be the document root; without it the result
            // stays Unknown.
            XmlNode resultNode = doc.SelectSingleNode("/payload/result");
            if (resultNode != null)
            {
                result = (RemoteResult)Int32.Parse(XmlHelper.GetAttribute(resultNode, "code"));
            }
            return result;
        }
        #region ICloneable Members

        public object Clone()
        {
            // The default constructor first makes a new id and time, and the initializer then
            // overwrites every field, so the clone keeps the same id, time and result.
            WelronixMessage clone = 
                new WelronixMessage()
                {
                    id = id,
                    replyId = replyId,
                    source = source,
                    destination = destination,
                    type = type,
                    method = method,
                    data = data,
                    time = time,
                    timebias = timebias,
                    reply = reply,
                    mresult = mresult
                };

            return clone;
        }
        #endregion
    }
}
