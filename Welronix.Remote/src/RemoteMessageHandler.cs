/*
 * Turns each remote operation into an XML request string and hands it to the inherited
 * PostMessage. The operations cover cache, metadata, logs, notes, locations, files, devices,
 * packages, deployments, users, reports and applications. Most methods follow one path: build a
 * payload string from their arguments, often splicing in the OuterXml of an object's XmlWrite into
 * a fresh XmlDocument. They then wrap it in a WelronixMessage with a command name, the inherited
 * source and a static destination token, and return whatever PostMessage returns. Many overloads
 * only fill in defaults and forward to the fullest overload, so a payload's shape lives in one
 * method. The handler assigns none of its own fields; besides inherited members, calls share only
 * the static destination strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Welronix.Checksum;
using Welronix.Collection;
using Welronix.Log;
using Welronix.Remote.Data;
using Welronix.Remote.Device;
using Welronix.Remote.Deploy;
using Welronix.Remote.File;
using Welronix.Remote.App;
using Welronix.Remote.Messaging;
using Welronix.Remote.Notifications;
using Welronix.Remote.Reporting;
using Welronix.Remote.Session;
using Welronix.Remote.Support;
using Welronix.Remote.User;
using Welronix.Remote.Event;
using Welronix.Util;
using Welronix.Xml;


namespace Welronix.Remote
{
	/// <summary>
	/// A sender of command messages built on RemoteHandlerBase. It reads the inherited source and
	/// connection members and calls the inherited PostMessage overloads, but declares no instance
	/// fields of its own. The only state it adds is the set of static destination tokens, which
	/// every instance shares.
	/// </summary>
	public class RemoteMessageHandler :
		RemoteHandlerBase
	{
		#region constructors...

	    /// <summary>
	    /// Leaves all setup to the base class's parameterless constructor. Every Send method later
	    /// reads the inherited source member, and SendGetDomainLog also reads connection.Domain, so
	    /// those members hold only whatever the base gives them after this constructor.
	    /// </summary>
	    public RemoteMessageHandler()
	    {
	        
	    }
        /// <summary>
        /// Passes the source name, connection and logger straight to the base constructor and
        /// initialises nothing else here. Every message built later takes its source from the
        /// inherited member, and the domain log request reads its domain from the inherited
        /// connection.
        /// </summary>
        public RemoteMessageHandler(string source, Connection connection, Logger log) : base(source, connection, log)
        {
        }

		#endregion

		#region plugin tokens...

		/// <summary>
		/// Destination token used by most commands in this class, from cache invalidation through
		/// files, devices, packages, deployments, users and applications. The field is static and
		/// not readonly, so every instance shares it. Reassigning it changes the destination of
		/// every later message from every instance, and WelronixPluginSignature returns the same
		/// value.
		/// </summary>
		protected static string welronixPluginDestination = "349B0757-A1E9-43df-A163-51B2E884780F";
		/// <summary>
		/// Destination token used only by the outgoing communication commands: SendMail, SendSms,
		/// SendApplePush, SendGoogleCloudMessage and SendWindowsNotificationMessage. These address
		/// this value instead of the main token.
		/// </summary>
		protected static string welronixMsgPluginDestination = "549B0757-A1E9-49DF-A163-51B2E884780F";
		/// <summary>
		/// Destination token used only by the six report methods: render, report list, subscription
		/// list, and create, update and delete subscription. Moving a report command to another
		/// destination means editing only those methods.
		/// </summary>
		protected static string welronixRptPluginDestination = "60FA062D-4BF1-40CA-8856-A61F32374996";

        /// <summary>
        /// Destination token used only by SendAddNote and by the fullest SendGetLocation and
        /// SendGetLocationById overloads. The shorter location overloads reach it only by
        /// forwarding.
        /// </summary>
        protected static string welronixLocPluginDestination = "E0CAB72F-32D8-4377-863F-11AF746C49E4";

        protected static string welronixBakPluginDestination = "7BF03EC9-B38B-4DC7-977A-ED94149F1999";
		#endregion

        /// <summary>
        /// Returns the current value of the static main destination field at each read. It
        /// therefore follows any reassignment of welronixPluginDestination, rather than a value
        /// captured once.
        /// </summary>
        public static string WelronixPluginSignature
        {
            get
            {
                return welronixPluginDestination;
            }
        }
        #region cache message support...

        /// <summary>
        /// Asks for the cache entry of one node to be invalidated. The node id is written as given
        /// and the entity type as its ToString text. For example, node id abc with
        /// EntityType.Device gives a node element with id="abc" etype="Device" inside the payload.
        /// </summary>
        public string SendInvalidateCache(
            IMessageCallback sender
            , string nodeId
            , EntityType etype)
        {
            string payload = String.Format(
                @"<payload><node id=""{0}"" etype=""{1}""/></payload>"
                , nodeId
                , etype.ToString());
            // This construction pattern repeats through the file. The arguments are the command
            // name, the inherited source, the destination token and the payload. The last argument
            // is true exactly when a callback object was supplied, so a null sender always
            // produces a message flagged false.
            WelronixMessage msg = new WelronixMessage("invalidatecache", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion

        #region metadata, attributes and permissions messages...

        /// <summary>
        /// Serializes the metadata through its own XmlWrite into a throwaway XmlDocument and embeds
        /// the resulting element text as the only child of the payload. The document exists only to
        /// create the node and is dropped after OuterXml is read.
        /// </summary>
        public string SendSetMetadata(IMessageCallback sender, Metadata meta)
        {
            string payload = String.Format(@"<payload>{0}</payload>"
                , meta.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("setmetadata", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        /// <summary>
        /// Sets node attributes on one node. The nattrib attribute holds whatever
        /// NodeAttribute.ToString returns, so renaming enum members changes the text that is sent.
        /// The id and etype attributes follow the cache invalidation layout.
        /// </summary>
        public string SendSetNodeAttributes(IMessageCallback sender, string nodeId, EntityType etype, NodeAttribute nodeAttrib)
        {
            string payload = String.Format(
                @"<payload><node id=""{0}"" etype=""{1}"" nattrib=""{2}""/></payload>"
                , nodeId
                , etype.ToString()
                , nodeAttrib.ToString());

            WelronixMessage msg = new WelronixMessage("setnodeattributes", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        /// <summary>
        /// Uses the same layout as SendSetNodeAttributes, but carries a FileAttribute value in an
        /// fattrib attribute under the setfileattributes command.
        /// </summary>
        public string SendSetFileAttributes(IMessageCallback sender, string nodeId, EntityType etype, FileAttribute fileAttrib)
        {
            string payload = String.Format(
                @"<payload><node id=""{0}"" etype=""{1}"" fattrib=""{2}""/></payload>"
                , nodeId
                , etype.ToString()
                , fileAttrib.ToString());

            WelronixMessage msg = new WelronixMessage("setfileattributes", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        /// <summary>
        /// Sends a file's permissions by serializing the whole FileBase object. Which fields reach
        /// the payload depends entirely on FileBase.XmlWrite, not on this method.
        /// </summary>
        public string SendSetFilePermissions(IMessageCallback sender, FileBase f)
        {
            string payload = String.Format(@"<payload>{0}</payload>"
                , f.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("setfilepermissions", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion

        #region logging...

        /// <summary>
        /// Convenience overload for logging without a domain. It forwards a null domain, which the
        /// next overload passes through StringUtil.NotNull before formatting.
        /// </summary>
        public string SendLog(IMessageCallback sender, LogEntity logEntity, string entityId, int actionid, string msg)
	    {
	        return SendLog(sender, null, logEntity, entityId, actionid, msg);
	    }

        /// <summary>
        /// Writes one log record with the entity, its id and the numeric action id as attributes,
        /// and the message text as element content. For example, domain corp, LogEntity.NotUsed, id
        /// d1, action 7 and text done give domain="corp" logentity="NotUsed" entityid="d1"
        /// actionid="7" with done as the log element's text.
        /// </summary>
        public string SendLog(IMessageCallback sender, string domain, LogEntity logEntity, string entityId, int actionid, string msg)
        {
            string payload = string.Format(@"<payload><log domain=""{0}"" logentity=""{1}"" entityid=""{2}"" actionid=""{3}"">{4}</log></payload>"
                , StringUtil.NotNull(domain), logEntity.ToString(), entityId, actionid.ToString(), msg);
            WelronixMessage rmsg = new WelronixMessage("log", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, rmsg);
        }

        /// <summary>
        /// Variant that also records a target entity. The target's type and id go into tlogentity
        /// and tentityid, placed between the source entity attributes and actionid. The domain
        /// handling, the log command and the element-text message match the overload above.
        /// </summary>
        public string SendLog(
            IMessageCallback sender
            , string domain
            , LogEntity logEntity, string entityId
            , LogEntity targetLogEntity, string targetEntityId
            , int actionid
            , string msg)
        {
            string payload = string.Format(@"<payload><log domain=""{0}"" logentity=""{1}"" entityid=""{2}"" tlogentity=""{3}"" tentityid=""{4}"" actionid=""{5}"">{6}</log></payload>"
                , StringUtil.NotNull(domain)
                , logEntity.ToString(), entityId
                , targetLogEntity.ToString(), targetEntityId
                , actionid.ToString()
                , msg);
            WelronixMessage rmsg = new WelronixMessage("log", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, rmsg);
        }
        #endregion

        #region notes...

        /// <summary>
        /// Reads NodeId and EntityType from the directory node and forwards them, so a null node
        /// throws before any message is built.
        /// </summary>
        public string SendAddNote(IMessageCallback sender, IDirectoryNode node, string text)
	    {
	        return SendAddNote(sender, node.NodeId, node.EntityType, text);
	    }

        public string SendAddNote(IMessageCallback sender, string nodeId, EntityType et, string text)
        {
            // The Note is created with a null first argument, the entity type, the node id and the
            // text, and is then serialized into the payload. It is not kept after the call.
            Note n = new Note(null, et, nodeId, text);
            string payload = String.Format(@"<payload>{0}</payload>", n.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage rmsg = new WelronixMessage("addnote", source, welronixLocPluginDestination, payload, sender != null);
            return PostMessage(sender, rmsg);
        }

        #endregion

        #region location handling...

        /// <summary>
        /// Shorter overload that looks in any location source by forwarding LocationSource.Any.
        /// </summary>
        public string SendGetLocation(IMessageCallback sender, string path, LocationType lt)
	    {
	        return SendGetLocation(sender, path, lt, LocationSource.Any);
	    }

        public string SendGetLocation(IMessageCallback sender, string path, LocationType lt, LocationSource ls)
        {
            // Only the path goes through XmlHelper.EscapeSpecialChars before becoming the node
            // attribute. The location type and source are written as their ToString text.
            string payload = string.Format(@"<payload><path node=""{0}"" type=""{1}"" source=""{2}""/></payload>", XmlHelper.EscapeSpecialChars(path), lt.ToString(), ls.ToString());
            WelronixMessage rmsg = new WelronixMessage("getlocation", source, welronixLocPluginDestination, payload, sender != null);
            return PostMessage(sender, rmsg);
        }

        /// <summary>
        /// Id-based lookup that forwards LocationSource.Any, mirroring the path-based short
        /// overload.
        /// </summary>
        public string SendGetLocationById(IMessageCallback sender, string id, LocationType lt)
        {
            return SendGetLocationById(sender, id, lt, LocationSource.Any);
        }

        public string SendGetLocationById(IMessageCallback sender, string id, LocationType lt, LocationSource ls)
        {
            // Uses the same getlocation command and destination as the path lookup. The payload
            // carries a device element keyed by id instead of a path element keyed by node, so the
            // element name is all that separates the two request kinds.
            string payload = string.Format(@"<payload><device id=""{0}"" type=""{1}"" source=""{2}""/></payload>", id, lt.ToString(), ls.ToString());
            WelronixMessage rmsg = new WelronixMessage("getlocation", source, welronixLocPluginDestination, payload, sender != null);
            return PostMessage(sender, rmsg);
        }
        #endregion
        
        #region general search support...

        /// <summary>
        /// Wraps caller-supplied search XML verbatim between the payload tags, with no escaping or
        /// checking here. searchXml must already be a well-formed fragment for the combined payload
        /// to parse as XML.
        /// </summary>
        public string SendFind(IMessageCallback sender, string searchXml)
        {
            string payload = @"<payload>" + searchXml + "</payload>";

            WelronixMessage msg = new WelronixMessage("find", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion

        #region Mail...

        public string SendMail(IMessageCallback sender, IMailMessage mail)
        {
            // Serializes the mail object like the other object-based messages, but routes it to
            // the messaging destination rather than the main one.
            string payload = String.Format(@"<payload>{0}</payload>", mail.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("sendmail", source, welronixMsgPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        #endregion 

        #region Generic Object messaging

        public string SendGetObject(IMessageCallback sender, string section, string objectId)
        {
            // The generic object store addresses an object by section name and object id. Get and
            // remove send only these two keys, while add and update also carry the object data.
            string payload = String.Format(@"<payload><section name=""{0}""><object id=""{1}""/></section></payload>", section, objectId);

            WelronixMessage msg = new WelronixMessage("getobject", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddObject(IMessageCallback sender, string section, string objectId, string objectData)
        {
            // objectData is placed inside a CDATA section, so characters such as < and & in it
            // reach the receiver as text. This holds as long as the data does not contain the
            // CDATA end marker ]]>.
            string payload = String.Format(@"<payload><section name=""{0}""><object id=""{1}""><![CDATA[{2}]]></object></section></payload>"
                , section, objectId, objectData);

            WelronixMessage msg = new WelronixMessage("addobject", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateObject(IMessageCallback sender, string section, string objectId, string objectData)
        {
            // Builds exactly the payload of SendAddObject; only the command name updateobject
            // differs.
            string payload = String.Format(@"<payload><section name=""{0}""><object id=""{1}""><![CDATA[{2}]]></object></section></payload>"
                , section, objectId, objectData);

            WelronixMessage msg = new WelronixMessage("updateobject", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveObject(IMessageCallback sender, string section, string objectId)
        {
            // Sends the same section and object id shape as SendGetObject, under removeobject.
            string payload = String.Format(@"<payload><section name=""{0}""><object id=""{1}""/></section></payload>", section, objectId);

            WelronixMessage msg = new WelronixMessage("removeobject", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetSection(IMessageCallback sender, string section)
        {
            // Addresses a whole section by name with no object element, so a single request covers
            // the section itself.
            string payload = String.Format(@"<payload><section name=""{0}""/></payload>", section);

            WelronixMessage msg = new WelronixMessage("getsection", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveSection(IMessageCallback sender, string section)
        {
            // Same section-only payload as SendGetSection, sent under removesection.
            string payload = String.Format(@"<payload><section name=""{0}""/></payload>", section);

            WelronixMessage msg = new WelronixMessage("removesection", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion 

        #region file messaging support...

        /// <summary>
        /// Add a new file (single) by path
        /// </summary>
        /// <param name="sender">MessageCallback object</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="filename">file name</param>
        /// <param name="buffer">file contents</param>
        /// <returns>post response</returns>
        public string SendAddFile(IMessageCallback sender, string path, string filename, byte[] buffer)
        {
            // Shortest overload: no overwrite, no path creation, NodeAttribute.None and no
            // directory name, all forwarded to the eight-argument overload that builds the
            // payload.
            return SendAddFile(sender, path, filename, buffer, false, false, NodeAttribute.None, null);
        }

        /// <summary>
        /// Add a new file (single) by path and optionally overwrite an existing file 
        /// </summary>
        /// <param name="sender">MessageCallback object</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="filename">file name</param>
        /// <param name="buffer">file contents</param>
        /// <param name="overwrite">overwrite existing file</param>
        /// <returns>post response</returns>
        public string SendAddFile(IMessageCallback sender, string path, string filename, byte[] buffer, bool overwrite)
        {
            // Adds only the overwrite choice to the defaults; createPath stays false, attributes
            // stay None and directory stays null.
            return SendAddFile(sender, path, filename, buffer, overwrite, false, NodeAttribute.None, null);
        }

        /// <summary>
        /// Add a new file (single) by path and optionally create any non existing directory along the way
        /// </summary>
        /// <param name="sender">MessageCallback object</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="filename">file name</param>
        /// <param name="buffer">file contents</param>
        /// <param name="createPath">create any non existing directory for the path</param>
        /// <returns>post response</returns>
        public string SendAddFile(IMessageCallback sender, string path, string filename, byte[] buffer, bool overwrite, bool createPath)
        {
            // Overwrite and createPath are forwarded as given, with NodeAttribute.None and a null
            // directory, so none of the overloads below it need to differ in payload logic.
            return SendAddFile(sender, path, filename, buffer, overwrite, createPath, NodeAttribute.None, null);
        }

        /// <summary>
        /// Add a new file (single) by path and optionally create any non existing directory along the way
        /// </summary>
        /// <param name="sender">MessageCallback object</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="filename">file name</param>
        /// <param name="buffer">file contents</param>
        /// <param name="createPath">create any non existing directory for the path</param>
        /// <param name="nattribs">node attributes (hidden, system etc)</param>
        /// <returns>post response</returns>
        public string SendAddFile(IMessageCallback sender, string path, string filename, byte[] buffer, bool overwrite, bool createPath, NodeAttribute nattribs)
        {
            // The last convenience step, which forwards a null directory. The full overload turns
            // that into an empty directory attribute.
            return SendAddFile(sender, path, filename, buffer, overwrite, createPath, nattribs, null);
        }

        /// <summary>
        /// Add a new file (single) by path and optionally create any non existing directory along the way
        /// </summary>
        /// <param name="sender">MessageCallback object</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="filename">file name</param>
        /// <param name="buffer">file contents</param>
        /// <param name="createPath">create any non existing directory for the path</param>
        /// <param name="nattribs">node attributes (hidden, system etc)</param>
        /// <param name="directory">name of directory tree</param>
        /// <returns>post response</returns>
        public string SendAddFile(IMessageCallback sender, string path, string filename, byte[] buffer, bool overwrite, bool createPath, NodeAttribute nattribs, string directory)
        {
            // The checksum is taken over the raw bytes of the buffer, not over the Base64 text
            // sent later. The same buffer is used for both steps, so the two always describe
            // identical content.
            uint crc = Crc32.GetBytesCRC32(buffer);
            // The opening path element holds the escaped path, nattrib as the NodeAttribute text,
            // create as True or False from bool.ToString, and directory. The directory value
            // becomes empty when StringUtil.HasContent rejects it. For example, path root,
            // NodeAttribute.None, createPath false and directory null give node="root"
            // nattrib="None" create="False" directory="", for a path the escaper leaves unchanged.
            StringBuilder payload = new StringBuilder(@"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path)  + @""" nattrib=""" + nattribs.ToString() + @""" create=""" + createPath.ToString() + @""" directory=""" + (StringUtil.HasContent(directory) ? directory : @"") + @""">");
            // The checksum is formatted as 0x plus uppercase hexadecimal with no zero padding: a
            // CRC of 255 gives 0xFF and 4096 gives 0x1000. The format attribute is fixed to bin,
            // and overwrite is again True or False. The file name is inserted as given.
            payload.Append(@"<file name=""" + filename + @""" format=""bin"" checksum=""" + String.Format("0x{0:X}", crc) + @""" overwrite=""" + overwrite.ToString() + @""">");
            // Base64 turns every 3 bytes into 4 characters, so a 3000-byte buffer adds 4000
            // characters to the payload. For example, the bytes 1, 2 and 3 become AQID. An empty
            // buffer adds nothing, leaving an empty file element with its attributes.
            payload.Append(Convert.ToBase64String(buffer));
            payload.Append("</file></path></payload>");

            WelronixMessage msg = new WelronixMessage("addfile", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendMoveFile(IMessageCallback sender, string path, string targetpath, bool createTargetPath)
        {
            // Move and copy share one payload shape: escaped source and target paths plus a create
            // flag written as True or False. Only the command name separates them.
            string payload = @"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path) + @""" targetnode=""" + XmlHelper.EscapeSpecialChars(targetpath) 
                + @""" create=""" + createTargetPath.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("movefile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCopyFile(IMessageCallback sender, string path, string targetpath, bool createTargetPath)
        {
            // Identical payload to SendMoveFile; the copyfile command name is the only difference.
            string payload = @"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path) + @""" targetnode=""" + XmlHelper.EscapeSpecialChars(targetpath) 
                + @""" create=""" + createTargetPath.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("copyfile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveFile(IMessageCallback sender, string fileId)
        {
            // Forwards a null directory, which the next overload turns into an empty directory
            // attribute.
            return SendRemoveFile(sender, fileId, null);
        }

        public string SendRemoveFile(IMessageCallback sender, string fileId, string directory)
        {
            // The directory attribute is always present and is empty when the name has no content.
            // For example, file id f1 with no directory gives id="f1" directory="" on a
            // self-closing file element.
            string payload = String.Format(@"<payload>" + @"<file id=""{0}"" directory=""{1}""/></payload>", fileId, StringUtil.HasContent(directory) ? directory : @"");
            WelronixMessage msg = new WelronixMessage("removefile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveFileByPath(IMessageCallback sender, string path, string directory)
        {
            // Uses the same removefile command as the id-based overload, but keys the request by
            // an escaped path element instead of a file id element. The receiver tells the two
            // apart by element name.
            string payload = String.Format(@"<payload><path node=""{0}"" directory=""{1}""/></payload>", XmlHelper.EscapeSpecialChars(path)
                , StringUtil.HasContent(directory) ? directory : @"");
            WelronixMessage msg = new WelronixMessage("removefile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDirectory(IMessageCallback sender, string dirId)
        {
            // Forwards a null directory name to the overload below.
            return SendRemoveDirectory(sender, dirId, null);
        }

        public string SendRemoveDirectory(IMessageCallback sender, string dirId, string directory)
        {
            // Directory removal by id; the directory element carries both the id and a directory
            // attribute, empty when no name has content.
            string payload = String.Format(@"<payload><directory id=""{0}"" directory=""{1}""/></payload>"
                , dirId, StringUtil.HasContent(directory) ? directory : @"");
            WelronixMessage msg = new WelronixMessage("removedirectory", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDirectoryByPath(IMessageCallback sender, string path, string directory)
        {
            // Path-keyed form of removedirectory, the directory counterpart of
            // SendRemoveFileByPath.
            string payload = String.Format(@"<payload><path node=""{0}"" directory=""{1}""/></payload>"
                , XmlHelper.EscapeSpecialChars(path), StringUtil.HasContent(directory) ? directory : @"");
            WelronixMessage msg = new WelronixMessage("removedirectory", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDirectoryByPath(IMessageCallback sender, string path)
        {
            // Asks for a directory by its escaped path alone, with no directory-name attribute.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>",
                XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("getdirectory", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        /// <summary>
        /// Add a new directory to the FileGroup tree on your device
        /// </summary>
        /// <param name="sender">Message callback</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="name">name of file group to create</param>
        /// <returns>post response</returns>
        public string SendAddDirectory(IMessageCallback sender, string path, string name)
        {
            // Creates a directory with NodeAttribute.None and no domain. The four-argument
            // overload then builds the FileGroup object.
            return SendAddDirectory(sender, path, name, NodeAttribute.None, null);
        }


        /// <summary>
        /// Add a new directory to the FileGroup tree on your device
        /// </summary>
        /// <param name="sender">Message callback</param>
        /// <param name="path">full path to the device node added or the parent node in the directory tree</param>
        /// <param name="name">name of file group to create</param>
        /// <param name="nattribs">attributes of the file group (such as hidden, system etc)</param>
        /// <returns>post response</returns>
        public string SendAddDirectory(IMessageCallback sender, string path, string name, NodeAttribute nattribs)
        {
            return SendAddDirectory(sender, path, name, nattribs, null);
        }

        public string SendAddDirectory(IMessageCallback sender, string path, string name, NodeAttribute nattribs, string domain)
        {
            // Each new FileGroup gets a fresh GUID, converted through StringUtil.GuidToString, as
            // its id. Two calls with the same name therefore send different ids. The name and
            // attributes are set before serialization so that they appear in the payload.
            FileGroup fg = new FileGroup(StringUtil.GuidToString(System.Guid.NewGuid()));
            fg.Name = name;
            fg.NodeAttributes = nattribs;
            return SendAddDirectory(sender, path, fg, domain);
        }

        public string SendAddDirectory(IMessageCallback sender, string path, FileGroup dir, string domain)
        {
            // The format arguments are out of textual order. {0} is the escaped path, {2} is the
            // domain for the directory attribute, and {1} is the serialized FileGroup placed as
            // the path element's content. For example, path root and an empty domain give
            // node="root" directory="" around the group markup.
            string payload = string.Format(@"<payload><path node=""{0}"" directory=""{2}"">{1}</path></payload>",
                XmlHelper.EscapeSpecialChars(path), dir.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml
                , StringUtil.HasContent(domain) ? domain : "");
            WelronixMessage msg = new WelronixMessage("adddirectory", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFileinfo(IMessageCallback sender, string fileId)
        {
            // File info by id uses a bare file element; the path-based form below shares the
            // getfileinfo command.
            string payload = String.Format(@"<payload>" + @"<file id=""{0}""/></payload>", fileId);

            WelronixMessage msg = new WelronixMessage("getfileinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFileinfoByPath(IMessageCallback sender, string path)
        {
            // Same getfileinfo command keyed by escaped path instead of id.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>",
                XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("getfileinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        /// <summary>
        /// Retrieve previously uploaded file
        /// </summary>
        /// <param name="sender">IMessageCallback object</param>
        /// <param name="fileId">file nodeId</param>
        /// <returns>response Id</returns>
        public string SendGetFile(IMessageCallback sender, string fileId, string impDeviceId)
        {
            // Forwards a null domain, so no directory attribute is written.
            return SendGetFile(sender, fileId, impDeviceId, null);
        }

        public string SendGetFile(IMessageCallback sender, string fileId, string impDeviceId, string domain)
        {
            // Optional attributes appear only for non-null values. A null impDeviceId or domain
            // drops deviceid or directory entirely, while an empty string still writes an empty
            // attribute. For example, id f1, device d9 and domain null give id="f1" deviceid="d9"
            // and nothing more.
            string payload = string.Format(@"<payload>" + @"<file id=""{0}""{1}{2}/></payload>",
                fileId, impDeviceId != null ? string.Format(@" deviceid=""{0}""", impDeviceId) : "", domain != null ? string.Format(@" directory=""{0}""", domain) : "");
            WelronixMessage msg = new WelronixMessage("getfile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFile(IMessageCallback sender, string fileId)
        {
            // Plain fetch by id, with neither a device nor a directory attribute.
            return SendGetFile(sender, fileId, null, null);
        }

        /// <summary>
        /// Retrieve previously uploaded file
        /// </summary>
        /// <param name="sender">IMessageCallback object</param>
        /// <param name="path">file full path in the directory tree</param>
        /// <returns>response Id</returns>
        public string SendGetFileByPath(IMessageCallback sender, string path)
        {
            // Forwards a null device id; the next overload still writes an empty deviceid
            // attribute.
            return SendGetFileByPath(sender, path, null);
        }

        public string SendGetFileByPath(IMessageCallback sender, string path, string impDeviceId)
        {
            // Unlike the id-based fetch, the path form always writes a deviceid attribute, passing
            // impDeviceId through StringUtil.NotNull rather than omitting it.
            string payload = string.Format(@"<payload><path node=""{0}"" deviceid=""{1}""/></payload>"
                , XmlHelper.EscapeSpecialChars(path), StringUtil.NotNull(impDeviceId));
            WelronixMessage msg = new WelronixMessage("getfile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFileByPathAndDomain(IMessageCallback sender, string path, string domain)
        {
            // Path fetch with a directory attribute instead of deviceid; the domain goes through
            // StringUtil.NotNull.
            string payload = string.Format(@"<payload><path node=""{0}"" directory=""{1}""/></payload>"
                , XmlHelper.EscapeSpecialChars(path), StringUtil.NotNull(domain));
            WelronixMessage msg = new WelronixMessage("getfile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFileByPathAndDomain(IMessageCallback sender, IDeviceSession ds, string path, string domain)
        {
            // Builds the same getfile payload as the overload above, but posts it through the
            // PostMessage overload that also receives the IDeviceSession.
            string payload = string.Format(@"<payload><path node=""{0}"" directory=""{1}""/></payload>"
                , XmlHelper.EscapeSpecialChars(path), StringUtil.NotNull(domain));
            WelronixMessage msg = new WelronixMessage("getfile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, ds, msg);
        }

        public string SendHasFilePermission(IMessageCallback sender, IDeviceSession ds, string path, FilePermissionFlag p, string reason)
        {
            // The permission flag is written as its ToString text and reason through
            // StringUtil.NotNull. The message is posted with the supplied device session.
            string payload = string.Format(@"<payload><path node=""{0}"" permission=""{1}"" reason=""{2}""/></payload>"
                , XmlHelper.EscapeSpecialChars(path), p.ToString(), StringUtil.NotNull(reason));
            WelronixMessage msg = new WelronixMessage("hasfilepermission", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, ds, msg);
        }

        public string SendUpdateFileInfo(IMessageCallback sender, string path, FileInfo fi)
        {
            // The domain comes from the FileInfo itself (fi.Domain), not from a parameter. {2}
            // puts it in the directory attribute and {1} places the serialized FileInfo as the
            // path element's content.
            string payload = string.Format(@"<payload><path node=""{0}"" directory=""{2}"">{1}</path></payload>"
                , XmlHelper.EscapeSpecialChars(path), fi.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml
                , fi.Domain);
            WelronixMessage msg = new WelronixMessage("updatefileinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateFileDirectory(IMessageCallback sender, FileGroup fg)
        {
            // The command name is updatefilegroup and the payload is only the serialized
            // FileGroup. Which group is updated is therefore decided by the data
            // FileGroup.XmlWrite emits.
            string payload = string.Format(@"<payload>{0}</payload>",
                fg.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updatefilegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetFileList(IMessageCallback sender, string path, bool expand)
        {
            // Defaults to hierarchy true and no directory.
            return SendGetFileList(sender, path, expand, true, null);
        }

        public string SendGetFileList(IMessageCallback sender, string path, bool expand, bool hierarchy)
        {
            // Passes the hierarchy choice on with a null directory.
            return SendGetFileList(sender, path, expand, hierarchy, null);
        }

        public string SendGetFileList(IMessageCallback sender, string path, bool expand, string directory)
        {
            // Keeps hierarchy true while supplying a directory name.
            return SendGetFileList(sender, path, expand, true, directory);
        }

        public string SendGetFileList(IMessageCallback sender, string path, bool expand, bool hierarchy, string directory)
        {
            // string.Format writes booleans as True or False. For example, path root, expand
            // false, hierarchy true and directory null give node="root" expand="False"
            // hierarchy="True" directory="".
            string payload = string.Format(@"<payload><path node=""{0}"" expand=""{1}"" hierarchy=""{2}"" directory=""{3}""/></payload>",
                XmlHelper.EscapeSpecialChars(path), expand, hierarchy, StringUtil.HasContent(directory) ? directory : @"");
            WelronixMessage msg = new WelronixMessage("getfilelist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetImpersonatedFileList(IMessageCallback sender, string deviceid, string path, bool expand, bool hierarchy)
        {
            // Uses the same getfilelist command but carries a deviceid attribute and no directory
            // attribute. The placeholders are out of textual order, so deviceid takes argument
            // {3}, the last one.
            string payload = string.Format(@"<payload><path node=""{0}"" deviceid=""{3}"" expand=""{1}"" hierarchy=""{2}""/></payload>",
                XmlHelper.EscapeSpecialChars(path), expand, hierarchy, deviceid);
            WelronixMessage msg = new WelronixMessage("getfilelist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
     
        public string SendGetFileLog(IMessageCallback sender, string fileId)
        {
            // Defaults start at position 0, allow up to Int32.MaxValue (2147483647) entries and
            // are not descending.
            return SendGetFileLog(sender, fileId, 0, Int32.MaxValue, false);
        }

        public string SendGetFileLog(IMessageCallback sender, string fileId, long from, int maxEntries, bool descending)
        {
            // from is a long and max an int, both formatted as plain numbers, while descending is
            // True or False. For example, f1, 0, 50, true gives id="f1" from="0" max="50"
            // descending="True".
            string payload = string.Format(@"<payload>" + @"<file id=""{0}"" from=""{1}"" max=""{2}"" descending=""{3}""/></payload>",
                fileId, from, maxEntries, descending.ToString());
            WelronixMessage msg = new WelronixMessage("getfilelog", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

       #endregion

        #region Support...

        public string SendCreateSupportCase(IMessageCallback sender, string path, SupportCase obj)
        {
            // Creates a support case under an escaped path, with the serialized case as the path
            // element's content.
            string payload = string.Format(@"<payload><path node=""{0}"">{1}</path></payload>", XmlHelper.EscapeSpecialChars(path), obj.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("createsupportcase", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetSupportCase(IMessageCallback sender, string supportCaseId)
        {
            // The element name comes from SupportCase.XMLNODENAME, and only the case id travels as
            // an attribute.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", SupportCase.XMLNODENAME, supportCaseId);
            WelronixMessage msg = new WelronixMessage("getsupportcase", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteSupportCase(IMessageCallback sender, string supportCaseId)
        {
            // Same id-only payload as SendGetSupportCase, sent under deletesupportcase.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", SupportCase.XMLNODENAME, supportCaseId);
            WelronixMessage msg = new WelronixMessage("deletesupportcase", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateSupportCase(IMessageCallback sender, SupportCase obj)
        {
            // The update carries the whole serialized case, so the receiver gets every field that
            // SupportCase.XmlWrite emits.
            string payload = string.Format(@"<payload>{0}</payload>", obj.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updatesupportcase", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddSupportSession(IMessageCallback sender, SupportSession obj)
        {
            // Support sessions are sent whole through their own serializer, for both add and
            // update.
            string payload = string.Format(@"<payload>{0}</payload>", obj.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("addsupportsession", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateSupportSession(IMessageCallback sender, SupportSession obj)
        {
            // Identical payload construction to SendAddSupportSession with the
            // updatesupportsession command.
            string payload = string.Format(@"<payload>{0}</payload>", obj.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updatesupportsession", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }


        #endregion 

        #region Performance view support...

        public string SendGetDataView(IMessageCallback sender, string domain, string path, DataViewType vt, long viewId)
        {
            // The view id is sent in the created element. The arguments are {0} path, {1} view
            // type, {2} view id and {3} domain, which is emitted first. A null domain becomes an
            // empty domain element.
            string payload = string.Format(
                @"<payload><path node=""{0}"">" + @"<domain>{3}</domain><viewtype>{1}</viewtype><created>{2}</created></path></payload>", 
                XmlHelper.EscapeSpecialChars(path), vt.ToString(), viewId.ToString(), domain == null ? "" : domain);
            WelronixMessage msg = new WelronixMessage("getdataview", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
 
        public string SendGetDataView(IMessageCallback sender, string domain, string path, DataViewType vt, ViewPeriod period, ViewResolution resolution)
        {
            // Asks for a view by period and resolution instead of a view id; both are written as
            // their ToString text. The domain is argument {4} even though it appears first in the
            // element order.
            string payload = string.Format(
                @"<payload><path node=""{0}"">" + @"<domain>{4}</domain><viewtype>{1}</viewtype><period>{2}</period><resolution>{3}</resolution></path></payload>", 
                XmlHelper.EscapeSpecialChars(path), vt.ToString(), period.ToString(), resolution.ToString(), domain == null ? "" : domain);

            WelronixMessage msg = new WelronixMessage("getdataview", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDataViewList(IMessageCallback sender)
        {
            // Sends no payload at all: null is passed where other commands pass a string. Several
            // list commands below send an explicit empty payload element instead.
            WelronixMessage msg = new WelronixMessage("getdataviewlist", source, welronixPluginDestination, null, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion 

        #region Notification messages support

        public string SendGetNotifications(IMessageCallback sender, NotificationFilter filter)
        {
            // The filter is serialized whole, so what the notification query selects is defined by
            // NotificationFilter.XmlWrite.
            string payload = string.Format(@"<payload>{0}</payload>", filter.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            return PostMessage(sender, new WelronixMessage("getnotifications", source, welronixPluginDestination, payload, sender != null));
        }

        public string SendUpdateNotifications(IMessageCallback sender, NotificationFilter filter, NotificationAction action, bool set)
        {
            // After the serialized filter, an action block names the NotificationAction through
            // its ToString text and states whether to set it. For example, set true gives True
            // inside the set element.
            string payload = string.Format(@"<payload>{0}<action><name>{1}</name><set>{2}</set></action></payload>",
                filter.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml, 
                action, set);
            return PostMessage(sender, new WelronixMessage("updatenotifications", source, welronixPluginDestination, payload, sender != null));
        }

        public string SendUpdateNotification(IMessageCallback sender, INotification notification)
        {
            string payload = string.Format(@"<payload>{0}/></payload>",
                notification.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            return PostMessage(sender, new WelronixMessage("updatenotification", source, welronixPluginDestination, payload, sender != null));
        }

        public string SendAddNotifications(IMessageCallback sender, List<Notification> notifications)
        {
            // A single XmlDocument serves every notification, since each node only needs a
            // document to be created in. Their OuterXml texts are concatenated in list order.
            XmlDocument doc = new XmlDocument();
            StringBuilder sb = new StringBuilder();
            // An empty list leaves the builder empty, so the payload becomes an opening and
            // closing payload tag with nothing between them. A null list throws on ForEach.
            notifications.ForEach(n => sb.Append(n.XmlWrite(doc, XmlWriteType.Inner).OuterXml));
            return PostMessage(sender,
                               new WelronixMessage("addnotifications", source, welronixPluginDestination,
                                                  string.Format(@"<payload>{0}</payload>", sb), sender != null));
        }

        #endregion 

        #region Device messaging support...

        public string SendCheckoutDevice(IMessageCallback sender, string deviceId)
        {
            // Checks out one device by id.
            string payload = string.Format(@"<payload>" + @"<device id=""{0}""/></payload>", deviceId);
            WelronixMessage msg = new WelronixMessage("checkoutdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceSettings(IMessageCallback sender, string deviceId, bool full)
        {
            // The full flag travels as a True or False attribute next to the device id.
            string payload = string.Format(@"<payload>" + @"<device id=""{0}"" full=""{1}""/></payload>", deviceId, full.ToString());
            WelronixMessage msg = new WelronixMessage("getdevicesettings", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDevice(IMessageCallback sender, Device.Device device)
        {
            // Sends the whole serialized device, so every field that Device.XmlWrite emits reaches
            // the receiver.
            string payload = string.Format(@"<payload>{0}</payload>", device.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updatedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendUpdateDeviceComponent(IMessageCallback sender, string path)
        {
            // Defaults setupdate to true.
            return SendUpdateDeviceComponent(sender, path, true);
        }

        public string SendUpdateDeviceComponent(IMessageCallback sender, string path, bool set)
        {
            // The flag is written as setupdate on the escaped path element, True or False.
            string payload = string.Format(@"<payload><path node=""{0}"" setupdate=""{1}""/></payload>",
                XmlHelper.EscapeSpecialChars(path), set.ToString());
            WelronixMessage msg = new WelronixMessage("updatedevicecomponents", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendWipeDevice(IMessageCallback sender, string deviceId)
        {
            // Wipe, lock, unlock, shutdown and reboot all send the same device id payload. Only
            // the command string selects the action, so a wrong command name here changes the
            // operation, not the payload.
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("wipedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendLockDevice(IMessageCallback sender, string deviceId)
        {
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("lockdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
       
        public string SendUnlockDevice(IMessageCallback sender, string deviceId)
        {
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("unlockdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
         public string SendShutdownDevice(IMessageCallback sender, string deviceId)
        {
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("shutdowndevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeviceExists(IMessageCallback sender, string phonenumber, string imei, string name = "")
        {
            // Checks for an existing device by phone number, IMEI and name inside a
            // Device.Device.XMLNODENAME element. Each value becomes empty element text when
            // StringUtil.HasContent rejects it, and name defaults to an empty string.
            string payload = string.Format(@"<payload><{0}><phonenumber>{1}</phonenumber><imei>{2}</imei><name>{3}</name></{0}></payload>",
                Device.Device.XMLNODENAME, StringUtil.HasContent(phonenumber) ? phonenumber : @"",
                StringUtil.HasContent(imei) ? imei : @"", StringUtil.HasContent(name) ? name : @"");
            WelronixMessage msg = new WelronixMessage("deviceexists", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
 
        public string SendDeviceMessage(IMessageCallback sender, string path, string from, string text)
        {
            // The sender name goes into the from attribute and the text becomes the msg element's
            // content. Only the path is escaped.
            string payload = @"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path) + @"""><msg from=""" + from + @""">" + text + "</msg></path></payload>";
            WelronixMessage msg = new WelronixMessage("devicemessage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRefreshDeviceByPath(IMessageCallback sender, string path)
        {
            // Defaults to DeviceUpdate.Full.
            return SendRefreshDeviceByPath(sender, path, DeviceUpdate.Full);
        }

        public string SendRefreshDeviceByPath(IMessageCallback sender, string path, DeviceUpdate flags)
        {
            // The flags value is written through ToString into the update attribute on the escaped
            // path element.
            string payload = @"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path) + @""" update=""" + flags.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("refreshdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRefreshDevice(IMessageCallback sender, string deviceId)
        {
            // Full refresh with a delay of zero seconds.
            return SendRefreshDevice(sender, deviceId, DeviceUpdate.Full, 0);
        }

        /// <overloads>
        /// <summary>
        /// Ask a device to refresh itself within a certain number of seconds!
        /// </summary>
        /// </overloads>
        /// <summary>
        /// Ask the device to refresh itself within a certain number of seconds!
        /// </summary>
        /// <param name="sender">IMessageCallback object</param>
        /// <param name="deviceId">device node id</param>
        /// <param name="secondsDelay">seconds delay</param>
        public string SendRefreshDevice(IMessageCallback sender, string deviceId, int secondsDelay)
        {
            // Keeps DeviceUpdate.Full and passes the requested delay.
            return SendRefreshDevice(sender, deviceId, DeviceUpdate.Full, secondsDelay);
        }

        public string SendRefreshDevice(IMessageCallback sender, string deviceId, DeviceUpdate flags)
        {
            // Passes the chosen flags with no delay.
            return SendRefreshDevice(sender, deviceId, flags, 0);
        }

        public string SendRefreshDevice(IMessageCallback sender, string deviceId, DeviceUpdate flags, int secondsDelay)
        {
            // The delay element comes before the device element. For example, device d1,
            // DeviceUpdate.Full and 30 seconds give a delay of 30 followed by id="d1"
            // update="Full".
            string payload = @"<payload><delay>" + secondsDelay.ToString() + @"</delay><device id=""" + deviceId + @""" update=""" + flags.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("refreshdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRebootDevice(IMessageCallback sender, string deviceId)
        {
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("rebootdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
 
        public string SendInvokeCSP(IMessageCallback sender, string deviceId, string xmlData)
        {
            // xmlData is placed inside the device element as raw markup, so it must be a
            // well-formed fragment for the payload to be well-formed.
            string payload = @"<payload>" + @"<device id=""" + deviceId + @""">" + xmlData + "</device></payload>";
            WelronixMessage msg = new WelronixMessage("invokecsp", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateDevice(IMessageCallback sender, string path, Device.Device device, string[] mailRegistrationAddresses, string[] smsRegistrationNumbers, bool createPath, string initialDeploymentId)
        {
            // Forwards a null directory, which the full overload writes as an empty directory
            // attribute through StringUtil.NotNull.
            return SendCreateDevice(sender, path, device, mailRegistrationAddresses, smsRegistrationNumbers, createPath, initialDeploymentId, null);
        }

        public string SendCreateDevice(IMessageCallback sender, string path, Device.Device device, string[] mailRegistrationAddresses, string[] smsRegistrationNumbers, bool createPath, string initialDeploymentId, string directory)
        {
            // When addresses or numbers have content, they are stored on the caller's device
            // metadata under fixed keys. This must happen before the XmlWrite below for them to
            // appear in the payload, and it leaves the caller's Device object changed after the
            // call.
            if (StringUtil.HasContent(mailRegistrationAddresses))
            {
                device.Metadata.SetListValue("X_Welronix_ActivationMail", mailRegistrationAddresses);
            }
            if (StringUtil.HasContent(smsRegistrationNumbers))
            {
                device.Metadata.SetListValue("X_Welronix_ActivationPhoneNumber", smsRegistrationNumbers);
            }
            
            // The placeholders are: {0} escaped path, {1} create flag, {2} serialized device, {3}
            // and {4} whether the SMS and mail lists have content, {5} deployment id or empty, and
            // {6} directory or empty. For example, no SMS numbers and two mail addresses give
            // False for sendsmsregistration and True for sendmailregistration.
            string payload = String.Format(
                @"<payload>" + 
                    @"<path node=""{0}"" create=""{1}"" directory=""{6}"">{2}" + 
                                    @"<sendsmsregistration>{3}</sendsmsregistration>" +
                                    @"<sendmailregistration>{4}</sendmailregistration>" + 
                                    @"<deploymentid>{5}</deploymentid>" + 
                    "</path></payload>",
                        XmlHelper.EscapeSpecialChars(path), createPath, device.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml,
                        StringUtil.HasContent(smsRegistrationNumbers),
                        StringUtil.HasContent(mailRegistrationAddresses), 
                        StringUtil.NotNull(initialDeploymentId),
                        StringUtil.NotNull(directory));

            WelronixMessage msg = new WelronixMessage("createdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendQueryhost(IMessageCallback sender, DeviceSession ds, string id, IdType idtype, string key, string regcode)
        {
            // Builds a queryhost request from an id element with its id type, a key element and
            // the registration code in a pin element. It is posted through the PostMessage
            // overload that takes the device session.
            StringBuilder pl = new StringBuilder();
            pl.Append(@"<payload>");
            pl.AppendFormat(@"<id idtype=""{0}"">{1}</id>", idtype.ToString(), id);
            pl.AppendFormat(@"<key>{0}</key>", key);
            pl.AppendFormat(@"<pin>{0}</pin>", regcode);
            pl.Append("</payload>");

            WelronixMessage msg = new WelronixMessage("queryhost", source, welronixPluginDestination, pl.ToString(), sender != null);
            return PostMessage(sender, ds, msg);
        }

        public string SendQueryhost(IMessageCallback sender, DeviceSession ds, string id, IdType idtype, string username, string password,string domain)
        {
            // Credential form of queryhost: the same id element followed by a credentials block of
            // username, password and domain text. It is again posted with the device session.
            StringBuilder pl = new StringBuilder();
            pl.Append(@"<payload>");
            pl.AppendFormat(@"<id idtype=""{0}"">{1}</id>", idtype.ToString(), id);
            pl.Append(@"<credentials>");
            pl.AppendFormat(@"<username>{0}</username>", username);
            pl.AppendFormat(@"<password>{0}</password>", password);
            pl.AppendFormat(@"<domain>{0}</domain>", domain);
            pl.Append(@"</credentials>");
            pl.Append("</payload>");

            WelronixMessage msg = new WelronixMessage("queryhost", source, welronixPluginDestination, pl.ToString(), sender != null);
            return PostMessage(sender, ds, msg);
        }

        public string SendReregisterDevice(IMessageCallback sender, string deviceId, bool sendsmsregistration, bool sendmailregistration)
        {
            // The two registration flags are passed in explicitly, written as True or False, and
            // the device element is self-closing.
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""" + @" sendsmsregistration=""" + sendsmsregistration.ToString() + @"""" + @" sendmailregistration=""" + sendmailregistration.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("reregisterdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendReregisterDevice(IMessageCallback sender, string deviceId, 
            string[] mailRegistrationAddresses, string[] smsRegistrationNumbers)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<payload>");
            // Here each flag is derived from whether its list has content. The lists then follow
            // as child elements inside an open device element.
            sb.Append(@"<device id=""" + deviceId + @"""" + @" sendsmsregistration=""" + StringUtil.HasContent(smsRegistrationNumbers).ToString() + @""""
                + @" sendmailregistration=""" + StringUtil.HasContent(mailRegistrationAddresses).ToString() + @""">");
            // Each list element is written only when its flag above is True, so flag and content
            // always agree. The text comes from StringUtil.ToString with '#'.
            if (StringUtil.HasContent(mailRegistrationAddresses))
            {
                sb.AppendFormat(@"<mailregistration>{0}</mailregistration>", StringUtil.ToString(mailRegistrationAddresses, '#'));
            }
            if (StringUtil.HasContent(smsRegistrationNumbers))
            {
                sb.AppendFormat(@"<smsregistration>{0}</smsregistration>", StringUtil.ToString(smsRegistrationNumbers, '#'));
            }
            sb.Append(@"</device>");
            sb.Append(@"</payload>");
            WelronixMessage msg = new WelronixMessage("reregisterdevice", source, welronixPluginDestination, sb.ToString(), sender != null);
            return PostMessage(sender, msg);            
        }

        public string SendRegisterDevice(IMessageCallback sender, string deviceId, bool sendsmsregistration, bool sendmailregistration)
        {
            // Same payload as the flag-based SendReregisterDevice, with the registerdevice
            // command.
            string payload = @"<payload>" + @"<device id=""" + deviceId + @"""" + @" sendsmsregistration=""" + sendsmsregistration.ToString() + @"""" + @" sendmailregistration=""" + sendmailregistration.ToString() + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("registerdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRegisterDevice(IMessageCallback sender, string deviceId, string[] mailRegistrationAddresses, string[] smsRegistrationNumbers)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<payload>");
            // Mirrors the list-based reregister overload: flags from list content, then optional
            // mailregistration and smsregistration children.
            sb.Append(@"<device id=""" + deviceId + @"""" + @" sendsmsregistration=""" + StringUtil.HasContent(smsRegistrationNumbers).ToString() + @""""
                + @" sendmailregistration=""" + StringUtil.HasContent(mailRegistrationAddresses).ToString() + @""">");
            if (StringUtil.HasContent(mailRegistrationAddresses))
            {
                sb.AppendFormat(@"<mailregistration>{0}</mailregistration>", StringUtil.ToString(mailRegistrationAddresses, '#'));
            }
            if (StringUtil.HasContent(smsRegistrationNumbers))
            {
                sb.AppendFormat(@"<smsregistration>{0}</smsregistration>", StringUtil.ToString(smsRegistrationNumbers, '#'));
            }
            sb.Append(@"</device>");
            sb.Append(@"</payload>");
            WelronixMessage msg = new WelronixMessage("registerdevice", source, welronixPluginDestination, sb.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendReregisterDeviceByPath(IMessageCallback sender, string path, bool agentdownload) 
        {
            // Path-based form of the reregisterdevice command, carrying an agentdownload flag
            // instead of the two registration flags.
            string payload = @"<payload>" +
                                @"<path node=""" + XmlHelper.EscapeSpecialChars(path) + @""" agentdownload=""" + agentdownload.ToString() +  @"""/>" 
                            + "</payload>";
            WelronixMessage msg = new WelronixMessage("reregisterdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUnReregisterDevice(IMessageCallback sender, string path) 
        {
            // Sends the unregisterdevice command for one escaped path.
            string payload = @"<payload>" +
                                @"<path node=""" + XmlHelper.EscapeSpecialChars(path) +  @"""/>"
                             + "</payload>";
            WelronixMessage msg = new WelronixMessage("unregisterdevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendSetDeviceSettings(IMessageCallback sender, string deviceId, string settingsXml)
        {
            // settingsXml becomes the raw content of the device element named by
            // Device.Device.XMLNODENAME, so it must already be well-formed markup.
            string payload = string.Format(@"<payload><{0} id=""{1}"">{2}</{0}></payload>", Device.Device.XMLNODENAME, deviceId, settingsXml); 
            WelronixMessage msg = new WelronixMessage("setdevicesettings", source, 
                welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendSetDeviceProperty(IMessageCallback sender, string deviceId, string propName, string propValue)
        {
            // propName becomes an element name and propValue its text. For example, d1, Color and
            // red give a Color element containing red inside the Device.Device.XMLNODENAME element
            // with id d1. propName must be a valid XML name for the payload to parse.
            string payload = string.Format(@"<payload><{0} id=""{1}""><{2}>{3}</{2}></{0}></payload>"
                , Device.Device.XMLNODENAME, deviceId, propName, propValue);
            WelronixMessage msg = new WelronixMessage("setdeviceproperty", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendSetDeviceStatus(IMessageCallback sender, string deviceId, DeviceStatus status )
        {
            // Builds a throwaway Device holding only the id and the new status, then sends its
            // serialization. Other fields are whatever a freshly constructed Device writes.
            Device.Device d = new Device.Device(deviceId);
            d.Status = status;
            string payload = @"<payload>" + d.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("setdevicestatus", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeviceStatus(IMessageCallback sender, string nodeid, DeviceStatus status)
        {
            // Adds a status by device id, with the status written as an attribute through ToString
            // rather than through a serialized Device.
            string payload = String.Format(@"<payload><device id=""{0}"" status=""{1}""/></payload>", nodeid, status.ToString());
            WelronixMessage msg = new WelronixMessage("adddevicestatus", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeviceStatusByPath(IMessageCallback sender, string path, DeviceStatus status)
        {
            // Same adddevicestatus command, keyed by an escaped path instead of an id.
            string payload = String.Format(@"<payload><path node=""{0}"" status=""{1}""/></payload>", XmlHelper.EscapeSpecialChars(path), status.ToString());
            WelronixMessage msg = new WelronixMessage("adddevicestatus", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeviceStatusByPath(IMessageCallback sender, string path, DeviceStatus status)
        {
            // Path-keyed status removal, the counterpart of SendAddDeviceStatusByPath.
            string payload = String.Format(@"<payload><path node=""{0}"" status=""{1}""/></payload>", XmlHelper.EscapeSpecialChars(path), status.ToString());
            WelronixMessage msg = new WelronixMessage("removedevicestatus", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeviceStatus(IMessageCallback sender, string nodeid, DeviceStatus status)
        {
            // Id-keyed status removal, the counterpart of SendAddDeviceStatus.
            string payload = String.Format(@"<payload><device id=""{0}"" status=""{1}""/></payload>", nodeid, status.ToString());
            WelronixMessage msg = new WelronixMessage("removedevicestatus", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendSetDeviceProfile(IMessageCallback sender, string deviceId, string deviceProfileId)
        {
            // Like SendSetDeviceStatus, builds a throwaway Device carrying only the id and the
            // profile id before serializing it.
            Device.Device d = new Device.Device(deviceId);
            d.Profile = deviceProfileId;
            string payload = @"<payload>" + d.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("setdeviceprofile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        [Obsolete]
        public string SendSetDeviceParameter(IMessageCallback sender, string deviceId, string name, string value)
        {
            // Sets one metadata value on a fresh Device and sends the serialized device under
            // setdeviceparams.
            Device.Device d = new Device.Device(deviceId);
            d.Metadata.SetValue(name, value);
            string payload = @"<payload>" + d.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("setdeviceparams", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        [Obsolete]
        public string SendSetDeviceParameters(IMessageCallback sender, string deviceId, Pair<string, object>[] nameValueArray)
        {
            Device.Device d = new Device.Device(deviceId);
            foreach (Pair<string, object> po in nameValueArray)
            {
                // Each pair's First is the key and Second.ToString() the value, so a null Second
                // throws before anything is sent. A repeated key is set again by the later pair.
                d.Metadata.SetValue(po.First, po.Second.ToString());
            }
            string payload = @"<payload>" + d.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("setdeviceparams", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDeviceName(IMessageCallback sender, string deviceId, string newName)
        {
            // Shortcut over the setdeviceproperty command with the fixed property element Name.
            // The new name passes through StringUtil.NotNull.
            string payload = string.Format(@"<payload><{0} id=""{1}""><{2}>{3}</{2}></{0}></payload>", 
                Device.Device.XMLNODENAME, deviceId, "Name", StringUtil.NotNull(newName));
            WelronixMessage msg = new WelronixMessage("setdeviceproperty", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDevicePhonenumber(IMessageCallback sender, string deviceId, string newPhonenumber)
        {
            // Same shortcut with the PhoneNumber property element.
            string payload = string.Format(@"<payload><{0} id=""{1}""><{2}>{3}</{2}></{0}></payload>"
                , Device.Device.XMLNODENAME, deviceId, "PhoneNumber", StringUtil.NotNull(newPhonenumber));
            WelronixMessage msg = new WelronixMessage("setdeviceproperty", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDeviceGroupName(IMessageCallback sender, string deviceGroupId, string newName)
        {
            // Renames a device group by id; the group id and the new name are attributes of one
            // group element.
            string payload = @"<payload>" + @"<group id=""" + deviceGroupId + @""" name=""" + newName + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("updatedevicegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendMoveDevice(IMessageCallback sender, string path, string targetPath)
        {
            // Moves a device between escaped paths; the source and target are sibling path and
            // target elements.
            string payload = string.Format(@"<payload><path node=""{0}""/><target node=""{1}""/></payload>", 
                XmlHelper.EscapeSpecialChars(path), XmlHelper.EscapeSpecialChars(targetPath));
            WelronixMessage msg = new WelronixMessage("movedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendMoveDeviceById(IMessageCallback sender, string id, string targetPath)
        {
            // Id-keyed move: the same movedevice command, with an id element in place of the
            // source path.
            string payload = string.Format(@"<payload><id node=""{0}""/><target node=""{1}""/></payload>",
                id, XmlHelper.EscapeSpecialChars(targetPath));
            WelronixMessage msg = new WelronixMessage("movedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendMoveDeviceGroup(IMessageCallback sender, string path, string targetPath)
        {
            // Same path and target shape as SendMoveDevice, sent under movedevicegroup.
            string payload = string.Format(@"<payload><path node=""{0}""/><target node=""{1}""/></payload>", 
                XmlHelper.EscapeSpecialChars(path), XmlHelper.EscapeSpecialChars(targetPath));
            WelronixMessage msg = new WelronixMessage("movedevicegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteDeviceGroup(IMessageCallback sender, string path)
        {
            // Deletes the device group at the escaped path.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>", XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("deletedevicegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteDevice(IMessageCallback sender, string deviceId)
        {
            // Deletes one device by id.
            string payload = string.Format(@"<payload><device id=""{0}""/></payload>", deviceId);
            WelronixMessage msg = new WelronixMessage("deletedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendCreateDeviceGroup(IMessageCallback sender, string path, string name)
        {
            // Creates a named group under an escaped path, with only the name attribute.
            string payload = string.Format(@"<payload><path node=""{0}""><group name=""{1}""/></path></payload>", 
                XmlHelper.EscapeSpecialChars(path), name);
            WelronixMessage msg = new WelronixMessage("createdevicegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateDeviceGroup(IMessageCallback sender, string path, DeviceGroup dg, string directory)
        {
            // Creates a group from a serialized DeviceGroup, and adds a directory attribute passed
            // through StringUtil.NotNull.
            string payload = @"<payload>" + @"<path node=""" + XmlHelper.EscapeSpecialChars(path) + @""" directory=""" + StringUtil.NotNull(directory) +
                @""">" + dg.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</path></payload>";
            WelronixMessage msg = new WelronixMessage("createdevicegroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, string id, IdType idType)
        {
            // Defaults: not archived, user info requested, no schedule info.
            return SendGetDeviceInfo(sender, id, idType, false, true, false);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, string id, IdType idType, bool archived)
        {
            // Keeps user info on and schedule info off while passing the archived flag.
            return SendGetDeviceInfo(sender, id, idType, archived, true, false);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, string id, IdType idType, bool archived, bool userinfo, bool writeschedule)
        {
            // The options come before the device. The argument order is {0} archived, {1} id type,
            // {2} id, {3} schedule and {4} user info. For example, archived false, userinfo true
            // and writeschedule false give scheduleinfo False, userinfo True and a device element
            // with archived="False".
            string payload = string.Format(
                @"<payload>" + 
                    @"<options><scheduleinfo>{3}</scheduleinfo><userinfo>{4}</userinfo></options>" + 
                    @"<device archived=""{0}"">" +
                        @"<id idtype=""{1}"">{2}</id>" +
                    @"</device>" + 
                "</payload>", archived, idType, id, writeschedule, userinfo);
            WelronixMessage msg = new WelronixMessage("getdeviceinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, List<Pair<string, IdType>> idlist, bool archived,
            bool writeschedule, bool writetiny)
        {
            // Forwards null properties, so no properties block is written.
            return SendGetDeviceInfo(sender, idlist, archived, writeschedule, writetiny, null);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, List<Pair<string, IdType>> idlist, 
                                bool archived, bool writeschedule, bool writetiny , List<string> properties)
        {
            // Forwards userinfo false, unlike the single-id overloads, which default it to true.
            return SendGetDeviceInfo(sender, idlist, archived, false, writeschedule, writetiny, properties);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, List<Pair<string, IdType>> idlist, 
                                bool archived, bool userinfo, bool writeschedule, bool writetiny , List<string> properties)
        {
            StringBuilder pl = new StringBuilder();
            pl.Append(@"<payload>");
            pl.AppendFormat(@"<options><tiny>{0}</tiny><scheduleinfo>{1}</scheduleinfo><userinfo>{2}</userinfo>", writetiny, writeschedule, userinfo);
            // The properties list is sent only when tiny output is requested and the list has
            // content. Each entry becomes an empty element named by the string, so Name and Status
            // give an empty Name element and an empty Status element inside properties.
            if (writetiny && StringUtil.HasContent(properties))
            {
                pl.Append(@"<properties>");
                foreach (string s in properties)
                {
                    pl.AppendFormat(@"<{0}/>", s);
                }
                pl.Append(@"</properties>");
            }
            pl.Append(@"</options>");

            // Writes one device element per pair, all sharing the same archived flag. Second is
            // the id type and First is the id. An empty list sends only the options block.
            foreach (Pair<string, IdType> p in idlist)
            {
                pl.AppendFormat(@"<device archived=""{0}""><id idtype=""{1}"">{2}</id></device>", archived, p.Second, p.First);
            }
            pl.Append("</payload>");
            WelronixMessage msg = new WelronixMessage("getdeviceinfo", source, welronixPluginDestination, pl.ToString(), sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendGetDeviceInfoByPath(IMessageCallback sender, string path)
        {
            // Path form of getdeviceinfo with no options block.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>",
                XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("getdeviceinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceInfo(IMessageCallback sender, string deviceId)
        {
            // Minimal form: a device element holding a bare id, with no options and no idtype
            // attribute.
            string payload = string.Format(@"<payload>" + @"<device><id>{0}</id></device></payload>", deviceId);
            WelronixMessage msg = new WelronixMessage("getdeviceinfo", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceRegCodes(IMessageCallback sender, List<string> nodeIdList)
        {
            StringBuilder pl = new StringBuilder();
            pl.Append(@"<payload>");
            // Each node id becomes an id element, in list order. An empty list gives a payload
            // with nothing between its tags, and a null list throws on foreach.
            foreach (string s in nodeIdList)
            {
                pl.AppendFormat(@"<id>{0}</id>", s);
            }
            pl.Append(@"</payload>");
            WelronixMessage msg = new WelronixMessage("getdeviceregcodes", source, welronixPluginDestination, pl.ToString(), sender != null);
            return PostMessage(sender, msg);            
        }

        public string SendChangeDeviceDomain(IMessageCallback sender, string path, string toDomainName)
        {
            // Moves the device at the escaped path into the named domain, given as element text.
            string payload = string.Format(@"<payload><path node=""{0}""><domain>{1}</domain></path></payload>"
                , XmlHelper.EscapeSpecialChars(path), toDomainName);
            WelronixMessage msg = new WelronixMessage("changedevicedomain", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendActivateDevice(IMessageCallback sender, string deviceId)
        {
            // Defaults to no PIN generation and no uri.
            return SendActivateDevice(sender, deviceId, false, null);
        }

        public string SendActivateDevice(IMessageCallback sender, string deviceId, bool generatePin)
        {
            // Passes the PIN choice with a null uri, so no uri attribute is written.
            return SendActivateDevice(sender, deviceId, generatePin, null);
        }

        public string SendActivateDevice(IMessageCallback sender, string deviceId, bool generatePin, string uri)
        {
            // The uri attribute is added only when uri is not null, and generatepin is True or
            // False. For example, d1, true and null give id="d1" generatepin="True" and nothing
            // else.
            string payload = string.Format(@"<payload>" + @"<device id=""{0}"" generatepin=""{1}""{2}/></payload>", deviceId, generatePin.ToString(),
                uri != null ? string.Format(@" uri=""{0}""", uri): ""); 
            WelronixMessage msg = new WelronixMessage("activatedevice", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendSms(IMessageCallback sender, ISmsMessage smsMessage)
        {
            // The interface argument is cast to the concrete SmsMessage so that its parameterless
            // XmlWrite can be used. Any other ISmsMessage implementation throws
            // InvalidCastException here, before a message is built, and the result goes to the
            // messaging destination.
            string payload = string.Format(@"<payload>{0}</payload>", ((SmsMessage)smsMessage).XmlWrite());
            WelronixMessage msg = new WelronixMessage("sendsms", source, welronixMsgPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendApplePush(IMessageCallback sender, IIphoneMessage iphoneMessage)
        {
            // Same cast-then-serialize step for IphoneMessage; a different IIphoneMessage
            // implementation throws at the cast.
            string payload = string.Format(@"<payload>{0}</payload>", ((IphoneMessage)iphoneMessage).XmlWrite());
            WelronixMessage msg = new WelronixMessage("sendapplepush", source, welronixMsgPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGoogleCloudMessage(IMessageCallback sender, IGoogleCloudMessage googleCloudMessage)
        {
            // Same cast pattern for GoogleCloudMessage, routed to the messaging destination.
            string payload = string.Format(@"<payload>{0}</payload>", ((GoogleCloudMessage)googleCloudMessage).XmlWrite());
            WelronixMessage msg = new WelronixMessage("sendgooglecloudmessage", source, welronixMsgPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendWindowsNotificationMessage(IMessageCallback sender, IWindowsNotificationMessage windowsNotificationMessage)
        {
            // Same cast pattern for WindowsNotificationMessage; only that concrete type is
            // accepted.
            string payload = string.Format(@"<payload>{0}</payload>", ((WindowsNotificationMessage)windowsNotificationMessage).XmlWrite());
            WelronixMessage msg = new WelronixMessage("sendwindowsnotificationmessage", source, welronixMsgPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceLog(IMessageCallback sender, string deviceId)
        {
            // Defaults to at most 200 entries from position 0, not descending. This is smaller
            // than the Int32.MaxValue used by the file, deployment and user log defaults.
            return SendGetDeviceLog(sender, deviceId, 0, 200, false);
        }

        public string SendGetDeviceLog(IMessageCallback sender, string deviceId, long from, int maxEntries, bool descending)
        {
            // Same from, max and descending attribute layout as the file log request, on a device
            // element.
            string payload = string.Format(@"<payload>" + @"<device id=""{0}"" from=""{1}"" max=""{2}"" descending=""{3}""/></payload>",
                deviceId, from, maxEntries, descending.ToString());

            WelronixMessage msg = new WelronixMessage("getdevicelog", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDomainLog(IMessageCallback sender)
        {
            // Defaults: LogEntity.NotUsed, empty entity id, action 0, from 0 up to Int64.MaxValue
            // (9223372036854775807), at most 200 entries, not descending.
            return SendGetDomainLog(sender, LogEntity.NotUsed, "", 0, 0, Int64.MaxValue, 200, false);
        }

        public string SendGetDomainLog(IMessageCallback sender, LogEntity le, string entityId, int action, long from, long to, int maxEntries, bool descending)
        {
            // The domain name is not a parameter; it is read from connection.Domain at call time.
            // The entity type is written as its ToString text after entityid and action, in the
            // order the placeholders give.
            string payload = string.Format(@"<payload>" + @"<domain name=""{0}"" entityid=""{1}"" action=""{2}"" logentity=""{3}"" from=""{4}"" to=""{5}"" max=""{6}"" descending=""{7}""/></payload>",
                connection.Domain, entityId, action.ToString(), le.ToString(), from, to, maxEntries, descending.ToString());
            WelronixMessage msg = new WelronixMessage("getdomainlog", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetArchivedDeviceList(IMessageCallback sender, string userId)
        {
            // Forwards a null domain, which takes the empty-payload branch below.
            return SendGetArchivedDeviceList(sender, null, userId);
        }

        public string SendGetArchivedDeviceList(IMessageCallback sender, string domainName, string userId)
        {
            string payload;
            
            // Three cases. A domain with a user id nests the user element inside the domain
            // element. A domain alone sends only the domain element. No domain sends an empty
            // payload, and then the user id is not sent at all.
            if ( StringUtil.HasContent(domainName) ) 
            {
                if (StringUtil.HasContent(userId))
                {
                    // override user/domain
                    payload = string.Format(@"<payload><{0} name=""{1}""><{2} id=""{3}""/></{0}></payload>",
                        DomainInfo.XMLNODENAME, domainName, Remote.User.User.XMLNODENAME, userId);
                }
                else
                {
                    payload = string.Format(@"<payload><{0} name=""{1}""/></payload>",
                        DomainInfo.XMLNODENAME, domainName);
                }
            }
            else
            {
                payload = @"<payload/>";
            }
            WelronixMessage msg = new WelronixMessage("getarchiveddevicelist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendGetDeviceList(IMessageCallback sender, string path, bool expand, bool hierarchy)
        {
            // hierarchy true asks for EntityType.All; false narrows the request to
            // EntityType.Device.
            return SendGetDeviceList(sender, path, expand, (hierarchy ? EntityType.All : EntityType.Device));
        }
        
        public string SendGetDeviceList(IMessageCallback sender, string path, bool expand, EntityType et = EntityType.All)
        {
            // A null or empty path is replaced by root, so the request always names a start node.
            if (!StringUtil.HasContent(path))
            {
                path = "root";
            }

            // For example, path root, expand true and EntityType.All give node="root"
            // expand="True" entitytype="All".
            string payload = string.Format(
                @"<payload>" +
                    @"<path node=""{0}"" expand=""{1}"" entitytype=""{2}""/>" +
                @"</payload>",
                XmlHelper.EscapeSpecialChars(path), expand, et.ToString());
            WelronixMessage msg = new WelronixMessage("getdevicelist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceApplicationList(IMessageCallback sender, string path, DeviceInfo.ApplicationAttributes excludeAppsWithAttribute = DeviceInfo.ApplicationAttributes.Hidden, List<string> appids = null, bool inverted = false)
        {
            // Defaults exclude hidden apps, filter on no app ids and do not invert. A path without
            // content becomes root, as in the device list.
            if (!StringUtil.HasContent(path))
            {
                path = "root";
            }

            // appids goes through StringUtil.ToString with "#" and "" only when the list has
            // content; otherwise the attribute is empty. The exclusion attribute is written as its
            // ToString text and inverted as True or False.
            string payload = 
                @"<payload>" +
                    @"<path " +
                    string.Format(@" node=""{0}""", XmlHelper.EscapeSpecialChars(path)) +
                    string.Format(@" exclude_attrib=""{0}""", excludeAppsWithAttribute.ToString()) +
                    string.Format(@" appids=""{0}""", StringUtil.HasContent(appids) ? StringUtil.ToString(appids, "#", "") : @"") +
                    string.Format(@" inverted=""{0}""", inverted.ToString()) +
                    @"/>" +
                @"</payload>";
            WelronixMessage msg = new WelronixMessage("getdeviceapplicationlist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetApplicationList(IMessageCallback sender, string path, DeviceInfo.ApplicationAttributes excludeAppsWithAttribute = DeviceInfo.ApplicationAttributes.Hidden)
        {
            // Same root default and exclusion attribute as the device application list, without
            // app ids or inversion.
            if (!StringUtil.HasContent(path))
            {
                path = "root";
            }

            string payload =
                @"<payload>" +
                    @"<path " +
                    string.Format(@" node=""{0}""", XmlHelper.EscapeSpecialChars(path)) +
                    string.Format(@" exclude_attrib=""{0}""", excludeAppsWithAttribute.ToString()) +
                    @"/>" +
                @"</payload>";
            WelronixMessage msg = new WelronixMessage("getapplicationlist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion
        
        #region DeviceProfile messaging support...

        public string SendGetDeviceProfileList(IMessageCallback sender)
        {
            // Another command with a null payload, unlike the list requests that send an empty
            // payload element.
            WelronixMessage msg = new WelronixMessage("getdeviceprofilelist", source, welronixPluginDestination, null, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeviceProfile(IMessageCallback sender, string id)
        {
            // Fetches a profile by id, with the element named by DeviceProfile.XMLNODENAME.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", DeviceProfile.XMLNODENAME, id);
            WelronixMessage msg = new WelronixMessage("getdeviceprofile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateDeviceProfile(IMessageCallback sender, DeviceProfile profile)
        {
            // Sends the whole serialized profile.
            string payload = @"<payload>" + profile.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("createdeviceprofile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendDeleteDeviceProfile(IMessageCallback sender, string deviceProfileId)
        {
            // Id-only delete with the same element name as SendGetDeviceProfile.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", DeviceProfile.XMLNODENAME, deviceProfileId); 
            WelronixMessage msg = new WelronixMessage("deletedeviceprofile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDeviceProfile(IMessageCallback sender, DeviceProfile profile)
        {
            // Update carries the whole serialized profile, like create.
            string payload = @"<payload>" + profile.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("updatedeviceprofile", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        #endregion

        #region General package/policy/deployment msg support
        
        public string SendAddPackage(IMessageCallback sender, PackageBase package)
        {
            // Serializes the package and forwards the text, so every addpackage request goes
            // through the string overload below.
            return SendAddPackage(sender, package.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
        }
        
        public string SendAddPackage(IMessageCallback sender, string packageXml)
        {
            // packageXml is inserted raw between the payload tags and must already be a
            // well-formed fragment.
            string payload = @"<payload>" + packageXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("addpackage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetPackage(IMessageCallback sender, string packageId)
        {
            // Forwards a null impersonation device, so no impersonatedevice attribute is written.
            return SendGetPackage(sender, packageId, null);
        }

        public string SendGetPackage(IMessageCallback sender, string packageId, string impersonatedevice)
        {
            // The impersonatedevice attribute is written only when StringUtil.HasContent accepts
            // the value.
            string payload = string.Format(@"<payload><{0} id=""{1}""{2}/></payload>", Package.XMLNODENAME, packageId,
                StringUtil.HasContent(impersonatedevice) ? string.Format(@" impersonatedevice=""{0}""", impersonatedevice) : "");
            WelronixMessage msg = new WelronixMessage("getpackage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendGetPackageList(IMessageCallback sender)
        {
            // Defaults to EntityType.All and GenericPackageType.Unknown.
            return SendGetPackageList(sender, EntityType.All, GenericPackageType.Unknown);
        }

        public string SendGetPackageList(IMessageCallback sender, EntityType et, GenericPackageType pt)
        {
            WelronixMessage msg = new WelronixMessage("getpackagelist", source, welronixPluginDestination,
                string.Format(@"<payload><package et=""{0}"" pt=""{1}""/></payload>", et, pt), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdatePackage(IMessageCallback sender, PackageBase package)
        {
            // Both SendUpdatePackage overloads build the same updatepackage payload from the
            // object's XmlWrite, so whichever one the compiler picks, the request matches.
            string payload = @"<payload>" + package.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("updatepackage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemovePackage(IMessageCallback sender, string packageId)
        {
            // Removes one package by id.
            string payload = string.Format(@"<payload><package id=""{0}""/></payload>", packageId);
            WelronixMessage msg = new WelronixMessage("removepackage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        [Obsolete(@"Use general AddPackage instead")]
        public string SendAddPolicy(IMessageCallback sender, Policy policy)
        {
            // Obsolete wrapper that serializes the policy and sends it through the string form of
            // addpackage.
            return SendAddPackage(sender, policy.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
        }

        [Obsolete(@"Use general GetPackage instead")]
        public string SendGetPolicy(IMessageCallback sender, string policyId)
        {
            // Obsolete wrapper over SendGetPackage with no impersonation.
            return SendGetPackage(sender, policyId);
        }

        [Obsolete(@"Use general GetPackageList instead")]
        public string SendGetPolicyList(IMessageCallback sender)
        {
            // Obsolete wrapper that narrows the package list to EntityType.Policy.
            return SendGetPackageList(sender, EntityType.Policy, GenericPackageType.Unknown);
        }

        [Obsolete(@"Use general RemovePackage instead")]
        public string SendRemovePolicy(IMessageCallback sender, string policyId)
        {
           // Obsolete wrapper over the general removal.
           return SendRemovePackage(sender, policyId);
        }

        [Obsolete(@"Use general UpdatePackage instead")]
        public string SendUpdatePolicy(IMessageCallback sender, Policy policy)
        {
            // The cast selects the PackageBase overload explicitly instead of leaving the choice
            // to overload resolution.
            return SendUpdatePackage(sender, (PackageBase)policy);
        }
        
        public string SendGetActiveDeploymentsList(IMessageCallback sender)
        {
            // Sends an explicit empty payload element rather than null.
            WelronixMessage msg = new WelronixMessage("getactivedeploymentslist", source,
                welronixPluginDestination, @"<payload/>", sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetActiveDeploymentTargetsList(IMessageCallback sender)
        {
            // Parameterless targets list, also with an empty payload element.
            WelronixMessage msg = new WelronixMessage("getactivedeploymenttargetslist", source,
                welronixPluginDestination, @"<payload/>", sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetActiveDeploymentTargetsList(IMessageCallback sender, string deviceId, bool getTotal)
        {
            // The options block with gettotal as True or False comes before the device element.
            // The device id passes through StringUtil.NotNull.
            WelronixMessage msg = new WelronixMessage("getactivedeploymenttargetslist", source,
                welronixPluginDestination, string.Format(@"<payload><options><gettotal>{0}</gettotal></options><device id=""{1}""/></payload>",
                getTotal.ToString(), StringUtil.NotNull(deviceId)), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetScheduledDeploymentsList(IMessageCallback sender)
        {
            // Scheduled deployments list with an empty payload element.
            WelronixMessage msg = new WelronixMessage("getscheduleddeploymentslist", source,
                welronixPluginDestination, @"<payload/>", sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeployment(IMessageCallback sender, Deployment deployment)
        {
            // Serializes the deployment and forwards the text to the string overload.
            return SendAddDeployment(sender, deployment.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
        }

        public string SendAddDeployment(IMessageCallback sender, string deploymentXml)
        {
            // deploymentXml is inserted raw and must be well-formed markup.
            string payload = @"<payload>" + deploymentXml + "</payload>";
            WelronixMessage msg = new WelronixMessage("adddeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdatePackage(IMessageCallback sender, Package package)
        {
            string payload = @"<payload>" + package.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("updatepackage", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeploymentTarget(IMessageCallback sender, string deploymentId, DeploymentTarget target)
        {
            // Defaults to not restarting a target that already exists.
            return SendAddDeploymentTarget(sender, deploymentId, target, false);
        }

        public string SendAddDeploymentTarget(IMessageCallback sender, string deploymentId, DeploymentTarget target, bool restartTargetIfExists)
        {
            // The deployment and targets elements are opened first, then the target markup is
            // appended, then both are closed. For example, dp1 with restart true gives id="dp1"
            // and restart="True" around the target.
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets restart=""{1}"">", deploymentId, restartTargetIfExists);
            payload += target.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            payload += @"</targets></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("adddeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeploymentTarget(IMessageCallback sender, string deploymentId, DeploymentTarget[] targets, bool restartTargetIfExists)
        {
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets restart=""{1}"">", deploymentId, restartTargetIfExists);

            // Each target is serialized into its own fresh XmlDocument and appended as text in
            // array order. An empty array leaves the targets element empty, and a null array
            // throws on foreach.
            foreach (DeploymentTarget target in targets)
            {
                payload += target.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            }
            payload += @"</targets></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("adddeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeploymentTarget(IMessageCallback sender, string deploymentId, string targetId)
        {
            // Builds the target element itself with the DeploymentTarget node name, carrying both
            // the target id and the deployment id.
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets><{2} id=""{1}"" deploymentid=""{0}""/></targets></deployment></payload>",
                deploymentId, targetId, DeploymentTarget.XMLNODENAME);
            WelronixMessage msg = new WelronixMessage("removedeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeploymentTarget(IMessageCallback sender, string deploymentId, DeploymentTarget[] targets)
        {
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets>", deploymentId);
            // Array form of removal that sends the full serialization of each target instead of
            // just its id.
            foreach (DeploymentTarget target in targets)
            {
                payload += target.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            }
            payload += @"</targets></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("removedeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddDeploymentSource(IMessageCallback sender, string deploymentId, DeploymentSource src)
        {
            // A single source is serialized inside a sources element, mirroring the target layout.
            string payload = string.Format(@"<payload><deployment id=""{0}""><sources>", deploymentId);
            payload += src.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            payload += @"</sources></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("adddeploymentsource", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeploymentSource(IMessageCallback sender, string deploymentId, string sourceId)
        {
            // Removes one source by id; the inner element carries both the source id and the
            // deployment id.
            string payload = string.Format(@"<payload><deployment id=""{0}""><sources><{2} id=""{1}"" deploymentid=""{0}""/></sources></deployment></payload>",
                deploymentId, sourceId, DeploymentTarget.XMLNODENAME);
            WelronixMessage msg = new WelronixMessage("removedeploymentsource", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateDeploymentSource(IMessageCallback sender, string deploymentId, DeploymentSource src)
        {
            // Same layout as SendAddDeploymentSource, sent under updatedeploymentsource.
            string payload = string.Format(@"<payload><deployment id=""{0}""><sources>", deploymentId);
            payload += src.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            payload += @"</sources></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("updatedeploymentsource", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRestartDeploymentTarget(IMessageCallback sender, string deploymentId, string targetId)
        {
            // Restarts one target by id, with the same inner element as the id-based target
            // removal.
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets><{2} id=""{1}"" deploymentid=""{0}""/></targets></deployment></payload>",
                deploymentId, targetId, DeploymentTarget.XMLNODENAME);
            WelronixMessage msg = new WelronixMessage("restartdeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRestartDeploymentTarget(IMessageCallback sender, string deploymentId, DeploymentTarget[] targets)
        {
            string payload = string.Format(@"<payload><deployment id=""{0}""><targets>", deploymentId);
            // Array restart, with the targets serialized in order as in SendAddDeploymentTarget.
            foreach (DeploymentTarget target in targets)
            {
                payload += target.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml;
            }
            payload += @"</targets></deployment></payload>";
            WelronixMessage msg = new WelronixMessage("restartdeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeployment(IMessageCallback sender, string deploymentId)
        {
            // Fetches one deployment by id.
            string payload = string.Format(@"<payload><deployment id=""{0}""/></payload>", deploymentId);
            WelronixMessage msg = new WelronixMessage("getdeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendGetDeploymentList(IMessageCallback sender)
        {
            // Defaults to an empty profile and an empty category.
            return SendGetDeploymentList(sender, @"", @"");
        }
        
        public string SendGetDeploymentList(IMessageCallback sender, string deviceProfileId)
        {
            // Keeps the category empty while filtering by profile.
            return SendGetDeploymentList(sender, deviceProfileId, @"");
        }

        public string SendGetDeploymentList(IMessageCallback sender, string deviceProfileId, string category)
        {
            // Both filters are always written, as empty attributes when not given, on an element
            // named by Deployment.XMLNODENAME.
            string payload = string.Format(@"<payload><{0} profile=""{1}"" category=""{2}""/></payload>", Deployment.XMLNODENAME,
                deviceProfileId,
                category);
            WelronixMessage msg = new WelronixMessage("getdeploymentlist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendGetDeploymentLog(IMessageCallback sender, string deploymentId)
        {
            // Defaults start at 0 with Int32.MaxValue entries, not descending.
            return SendGetDeploymentLog(sender, deploymentId, 0, Int32.MaxValue, false);
        }

        public string SendGetDeploymentLog(IMessageCallback sender, string deploymentId, long from, int maxEntries, bool descending)
        {
            // Same log attribute layout as the file and device log requests, on a deployment
            // element.
            string payload = string.Format(@"<payload>" + @"<deployment id=""{0}"" from=""{1}"" max=""{2}"" descending=""{3}""/></payload>",
                deploymentId, from, maxEntries, descending.ToString());
            WelronixMessage msg = new WelronixMessage("getdeploymentlog", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendRemoveDeployment(IMessageCallback sender, string deploymentId)
        {
            // Remove, stop, start and restart share this id-only payload and differ only in
            // command name.
            string payload = string.Format(@"<payload><deployment id=""{0}""/></payload>", deploymentId);
            WelronixMessage msg = new WelronixMessage("removedeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendStopDeployment(IMessageCallback sender, string deploymentId)
        {
            // Stop uses the shared id-only payload.
            string payload = string.Format(@"<payload><deployment id=""{0}""/></payload>", deploymentId);
            WelronixMessage msg = new WelronixMessage("stopdeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendStartDeployment(IMessageCallback sender, string deploymentId)
        {
            // Start uses the shared id-only payload.
            string payload = string.Format(@"<payload><deployment id=""{0}""/></payload>", deploymentId);
            WelronixMessage msg = new WelronixMessage("startdeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRestartDeployment(IMessageCallback sender, string deploymentId)
        {
            // Restart uses the shared id-only payload.
            string payload = string.Format(@"<payload><deployment id=""{0}""/></payload>", deploymentId);
            WelronixMessage msg = new WelronixMessage("restartdeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendScheduleDeployment(IMessageCallback sender, string deploymentId, long startTime)
        {
            // The long start time is formatted as plain digits. For example, 1700 gives
            // starttime="1700".
            string payload = string.Format(@"<payload><deployment id=""{0}"" starttime=""{1}""/></payload>", deploymentId, startTime);
            WelronixMessage msg = new WelronixMessage("scheduledeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRescheduleDeployment(IMessageCallback sender, string deploymentId, long time)
        {
            // Rescheduling sends the same scheduledeployment command and payload shape as
            // SendScheduleDeployment.
            string payload = string.Format(@"<payload><deployment id=""{0}"" starttime=""{1}""/></payload>",
                deploymentId, time.ToString());
            WelronixMessage msg = new WelronixMessage("scheduledeployment", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetDeploymentTarget(IMessageCallback sender, string deploymentId, string deviceId)
        {
            // Fetches one target of a deployment, with the device id in the targetid attribute.
            string payload = string.Format(@"<payload><deployment id=""{0}"" targetid=""{1}""/></payload>", deploymentId, deviceId);
            WelronixMessage msg = new WelronixMessage("getdeploymenttarget", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion 

        #region User messaging support...

        public string SendAccountLock(IMessageCallback sender, string userid, bool enable)
        {
            // The enable flag is element text, True or False, followed by a user element holding
            // the id.
            string payload = string.Format(@"<payload><account><enable>{0}</enable><user id=""{1}""/></account></payload>", enable, userid);
            WelronixMessage msg = new WelronixMessage("accountlock", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAuthenticate(IMessageCallback sender, string domain, string name, string password)
        {
             // Forwards an empty email and null required privileges.
             return SendAuthenticate(sender, domain, name, "", password, null);
        }

        public string SendAuthenticate(IMessageCallback sender, string domain, string name, string email, string password)
        {
            // Forwards null required privileges.
            return SendAuthenticate(sender, domain, name, email, password, null);
        }

        public string SendAuthenticate(IMessageCallback sender, string domain, string name, string email, string password, string[] requiredPriv)
        {
            // An empty or missing password gives an empty encoded value instead of calling
            // MD5.GetMD5.
            string encodedPwd = StringUtil.HasContent(password) ? MD5.GetMD5(password, Encoding.UTF8) : "";  // encode with md5
            Remote.User.User user = new Remote.User.User("", name, UserStatus.None, encodedPwd , domain);
            user.Email = email;
            // Privileges are assigned only when the array is not null; a null array leaves
            // whatever the User constructor set.
            if (requiredPriv != null)
            {
                user.Privileges = requiredPriv;
            }
            // The serialized user comes first, followed by a pwd element holding the password
            // text, or empty when the password has no content.
            string payload = string.Format(@"<payload>{0}<pwd>{1}</pwd></payload>",
                user.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml, StringUtil.HasContent(password) ? password : "");

            WelronixMessage msg = new WelronixMessage("authenticate", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddUserGroup(IMessageCallback sender, string path, string name, string description)
        {
            // Creates a user group with the name and description as attributes under an escaped
            // path.
            string payload = string.Format(@"<payload><path node=""{0}""><group name=""{1}"" description=""{2}""/></path></payload>", 
                XmlHelper.EscapeSpecialChars(path), name, description);
            WelronixMessage msg = new WelronixMessage("addusergroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendUpdateUserGroupName(IMessageCallback sender, string userGroupId, string newName)
        {
            // Renames a user group by id.
            string payload = @"<payload>" + @"<group id=""" + userGroupId + @""" name=""" + newName + @"""/></payload>";
            WelronixMessage msg = new WelronixMessage("updateusergroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendMoveUserGroup(IMessageCallback sender, string path, string targetPath)
        {
            // Same path and target shape as the device moves, sent under moveusergroup.
            string payload = string.Format(@"<payload><path node=""{0}""/><target node=""{1}""/></payload>", 
                XmlHelper.EscapeSpecialChars(path), XmlHelper.EscapeSpecialChars(targetPath));
            WelronixMessage msg = new WelronixMessage("moveusergroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveUserGroup(IMessageCallback sender, string path)
        {
            // Removes a user group by escaped path.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>", XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("removeusergroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveUserGroupById(IMessageCallback sender, string id)
        {
            // Id form of removeusergroup, with the element named by UserGroup.XMLNODENAME.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", UserGroup.XMLNODENAME, id);
            WelronixMessage msg = new WelronixMessage("removeusergroup", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendAddUser(IMessageCallback sender, string path, string userId)
        {
            // Places a user element holding only the id under the escaped path.
            StringBuilder payload = new StringBuilder();
            payload.Append(@"<payload><path node=""" + XmlHelper.EscapeSpecialChars(path) + @""">");
            payload.Append(@"<" + Remote.User.User.XMLNODENAME + @" id=""" + userId + @"""" + "/>");
            payload.Append("</path></payload>");
            WelronixMessage msg = new WelronixMessage("adduser", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveUser(IMessageCallback sender, string path)
        {
            // Removes the user at the escaped path.
            string payload = string.Format(@"<payload><path node=""{0}""/></payload>", XmlHelper.EscapeSpecialChars(path));
            WelronixMessage msg = new WelronixMessage("removeuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendMoveUser(IMessageCallback sender, string path, string targetPath)
        {
            // Moves a user between escaped paths.
            string payload = string.Format(@"<payload><path node=""{0}""/><target node=""{1}""/></payload>", 
                XmlHelper.EscapeSpecialChars(path), XmlHelper.EscapeSpecialChars(targetPath));
            WelronixMessage msg = new WelronixMessage("moveuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserList(IMessageCallback sender, string path, bool expand, bool hierarchy)
        {
            // hierarchy true asks for EntityType.All; false narrows the request to
            // EntityType.User.
            return SendGetUserList(sender, path, expand, (hierarchy ? EntityType.All : EntityType.User));
        }
        
        public string SendGetUserList(IMessageCallback sender, string path, bool expand, EntityType et = EntityType.All)
        {
            // A path without content becomes root, as in the device list request.
            if (!StringUtil.HasContent(path))
            {
                path = "root";
            }

            string payload = string.Format(
                @"<payload>" +
                    @"<path node=""{0}"" expand=""{1}"" entitytype=""{2}""/>" +
                @"</payload>",
                XmlHelper.EscapeSpecialChars(path), expand, et.ToString());
            WelronixMessage msg = new WelronixMessage("getuserlist", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUser(IMessageCallback sender, string userId)
        {
            // Fetches one user by id.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", Remote.User.User.XMLNODENAME, userId);
            WelronixMessage msg = new WelronixMessage("getuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserByName(IMessageCallback sender, string userName)
        {
            // Forwards an empty domain.
            return SendGetUserByName(sender, userName, "");
        }

        public string SendGetUserByName(IMessageCallback sender, string userName, string domain)
        {
            // The id attribute is deliberately empty, so only the name and domain carry values.
            string payload = string.Format(@"<payload><{0} id=""""" + @" name=""{1}"" domain=""{2}""/></payload>", Remote.User.User.XMLNODENAME, userName, domain);
            WelronixMessage msg = new WelronixMessage("getuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserByEmail(IMessageCallback sender, string email)
        {
            // Forwards an empty domain.
            return SendGetUserByEmail(sender, email, "");
        }

        public string SendGetUserByEmail(IMessageCallback sender, string email, string domain)
        {
            // Email lookup sends empty id and name attributes, leaving only email and domain with
            // values.
            string payload = string.Format(@"<payload><{0} id=""""" + @" name="""" email=""{1}"" domain=""{2}""/></payload>", Remote.User.User.XMLNODENAME, email, domain);
            WelronixMessage msg = new WelronixMessage("getuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserLog(IMessageCallback sender, string userNodeId)
        {
            // Defaults start at 0 with Int32.MaxValue entries, not descending.
            return SendGetUserLog(sender, userNodeId, 0, Int32.MaxValue, false);
        }

        public string SendGetUserLog(IMessageCallback sender, string userNodeId, long from, int maxEntries, bool descending)
        {
            // Same log layout on the user element, with the user node id in the id attribute.
            string payload = string.Format(@"<payload>" + @"<{0} id=""{1}"" from=""{2}"" max=""{3}"" descending=""{4}""/></payload>", 
                Remote.User.User.XMLNODENAME, userNodeId, from, maxEntries, descending.ToString());
            WelronixMessage msg = new WelronixMessage("getuserlog", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserRoleList(IMessageCallback sender)
        {
            // Null payload, like the device profile list.
            WelronixMessage msg = new WelronixMessage("getuserrolelist", source, welronixPluginDestination, null, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserRole(IMessageCallback sender, string name)
        {
            // Fetches a role by name.
            string payload = string.Format(@"<payload><{0} name=""{1}""/></payload>", Remote.User.UserRole.XMLNODENAME, name);
            WelronixMessage msg = new WelronixMessage("getuserrole", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetUserPrivilegeList(IMessageCallback sender)
        {
            // Null payload.
            WelronixMessage msg = new WelronixMessage("getuserprivilegelist", source, welronixPluginDestination, null, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteUserPrivilege(IMessageCallback sender, string name)
        {
            // Deletes a privilege by name.
            string payload = string.Format(@"<payload><{0} name=""{1}""/></payload>", Remote.User.UserPrivilege.XMLNODENAME, name);
            WelronixMessage msg = new WelronixMessage("deleteuserprivilege", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteUserRole(IMessageCallback sender, string name)
        {
            // Deletes a role by name.
            string payload = string.Format(@"<payload><{0} name=""{1}""/></payload>", Remote.User.UserRole.XMLNODENAME, name);
            WelronixMessage msg = new WelronixMessage("deleteuserrole", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteUser(IMessageCallback sender, string id)
        {
            // Deletes a user by id.
            string payload = string.Format(@"<payload><{0} id=""{1}""/></payload>", 
                Remote.User.User.XMLNODENAME, id);
            WelronixMessage msg = new WelronixMessage("deleteuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateUserRole(IMessageCallback sender, UserRole role)
        {
            // Sends the whole serialized role.
            string payload = string.Format(@"<payload>{0}</payload>", role.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("createuserrole", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateUserPrivilege(IMessageCallback sender, UserPrivilege p)
        {
            // Sends the whole serialized privilege.
            string payload = string.Format(@"<payload>{0}</payload>", p.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("createuserprivilege", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendCreateUser(IMessageCallback sender, string path, string name, string email, string password,
            string domain, string[] roles, string[] deviceNodeIds)
        {
            // Forwards sendRegMail false.
            return SendCreateUser(sender, path, name, email, password, domain, roles, deviceNodeIds, false);
        }

        public string SendCreateUser(IMessageCallback sender, string path, string name, string email, string password,
            string domain, string[] roles, string[] deviceNodeIds, bool sendRegMail)
        {
            // Forwards null privileges.
            return SendCreateUser(sender, path, name, email, password, domain, roles, null, deviceNodeIds, sendRegMail);
        }

        public string SendCreateUser(IMessageCallback sender, string path, string name, string email, string password,
            string domain, string[] roles, string[] privileges, string[] deviceNodeIds, bool sendRegMail)
        {
            // The user starts with an empty id and an encoded password, which is empty when no
            // password has content. The email passes through StringUtil.NotNull.
            Remote.User.User u = new Remote.User.User("", name, UserStatus.None, StringUtil.HasContent(password) ? MD5.GetMD5(password, Encoding.UTF8) : "", domain);
            u.Email = StringUtil.NotNull(email);
            // Roles are added only when the array is not null, each with a null second argument to
            // AddRole.
            if (roles != null)
            {
                foreach (string s in roles)
                {
                    u.AddRole(s, null);
                }
            }

            if (privileges != null)
            {
                foreach (string s in privileges)
                {
                    u.AddPrivilege(s);
                }
            }
            
            // Devices are attached in array order; a null array skips this step.
            if (deviceNodeIds != null)
            {
                foreach (string s in deviceNodeIds)
                {
                    u.AddDevice(s);
                }
            }

            // The plain password argument is forwarded as well, so the final overload can decide
            // whether to add its attribute.
            return SendCreateUser(sender, path, u, sendRegMail, password);
        }

        public string SendCreateUser(IMessageCallback sender, string path, Remote.User.User user)
        {
            // Forwards no registration mail and a null password.
            return SendCreateUser(sender, path, user, false, null);
        }

        public string SendCreateUser(IMessageCallback sender, string path, Remote.User.User user, bool sendRegMail, string password)
        {
            // Forwards sendRegSms false.
            return SendCreateUser(sender, path, user, sendRegMail, false, password);
        }

        public string SendCreateUser(IMessageCallback sender, string path, Remote.User.User user, bool sendRegMail,
            bool sendRegSms, string password)
        {
            // The document is kept in a variable because attributes are appended to the node after
            // XmlWrite and need the same document to create them.
            XmlDocument doc = new XmlDocument();
            XmlNode n = user.XmlWrite(doc, XmlWriteType.Inner);
            // Each extra attribute is appended only when its flag is true or the password has
            // content. The regmail and regsms values are therefore always True when present.
            if (sendRegMail)
            {
                XmlHelper.AppendAttribute(doc, n, "regmail", sendRegMail.ToString());
            }
            if (sendRegSms)
            {
                XmlHelper.AppendAttribute(doc, n, "regsms", sendRegSms.ToString());
            }
            if (StringUtil.HasContent(password))
            {
                XmlHelper.AppendAttribute(doc, n, "realpassword", password.ToString());
            }

            // The node's OuterXml is read only after the attributes are added, so they appear in
            // the payload under the escaped path.
            string payload = string.Format(@"<payload><path node=""{0}"">{1}</path></payload>",
                            XmlHelper.EscapeSpecialChars(path), n.OuterXml);
            WelronixMessage msg = new WelronixMessage("createuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateUser(IMessageCallback sender, Remote.User.User user)
        {
            // Sends the whole serialized user.
            string payload = string.Format(@"<payload>{0}</payload>", user.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updateuser", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendChangeUserPassword(IMessageCallback sender, string userId, string newPassword)
        {
            // Defaults to no registration mail.
            return SendChangeUserPassword(sender, userId, newPassword, false);
        }

        public string SendChangeUserPassword(IMessageCallback sender, string userId, string newPassword, bool sendRegMail)
        {
            // Serializes a User built from the id alone, then adds the attributes to that node
            // before reading its text.
            Remote.User.User user = new Remote.User.User(userId);
            XmlDocument doc = new XmlDocument();
            XmlNode n = user.XmlWrite(doc, XmlWriteType.Inner);
            if (sendRegMail)
            {
                XmlHelper.AppendAttribute(doc, n, "regmail", sendRegMail.ToString());
            }

            // The new password attribute is always added, so a null newPassword throws at ToString
            // before any message is built.
            XmlHelper.AppendAttribute(doc, n, "realpassword", newPassword.ToString());
            string payload = string.Format(@"<payload>{0}</payload>", n.OuterXml);

            WelronixMessage msg = new WelronixMessage("changeuserpassword", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendUpdateUserRole(IMessageCallback sender, UserRole role)
        {
            // Sends the whole serialized role for an update.
            string payload = string.Format(@"<payload>{0}</payload>", role.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml);
            WelronixMessage msg = new WelronixMessage("updateuserrole", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
 
        public string SendAddDeviceToUser(IMessageCallback sender, string userId, string deviceId)
        {
            // Forwards an empty domain.
            return SendAddDeviceToUser(sender, userId, deviceId, "");
        }

        public string SendAddDeviceToUser(IMessageCallback sender, string userId, string deviceId, string domain)
        {
            StringBuilder payload = new StringBuilder();
            payload.Append(@"<payload>");
            payload.Append(@"<user id=""" + userId + @"""/>");
            payload.Append(@"<device id=""" + deviceId + @"""/>");
            // The domain element is always written, empty when the domain is empty.
            payload.Append("<domain>").Append(domain).Append("</domain>");
            payload.Append(@"</payload>");
            WelronixMessage msg = new WelronixMessage("adddevicetouser", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRemoveDeviceUserRelation(IMessageCallback sender, string deviceId)
        {
            // Forwards a null domain, which becomes an empty attribute through StringUtil.NotNull.
            return SendRemoveDeviceUserRelation(sender, deviceId, null);
        }

        public string SendRemoveDeviceUserRelation(IMessageCallback sender, string deviceId, string domainname)
        {
            StringBuilder payload = new StringBuilder();
            // Both the device id and the domain are attributes of one device element.
            payload.AppendFormat(@"<payload><device id=""{0}"" domain=""{1}""/></payload>",
                deviceId, StringUtil.NotNull(domainname));
            WelronixMessage msg = new WelronixMessage("removedeviceuserrelation", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendRegistrationMail(IMessageCallback sender, string path, bool createPassword, string[] applyToRoles)
        {
            // Defaults: send mail, no mail type, no SMS.
            return SendRegistrationMail(sender, path, createPassword, applyToRoles, true, null, false);
        }

        public string SendRegistrationMail(IMessageCallback sender, string path, bool createPassword, string[] applyToRoles, bool sendMail, string mailTypeField, bool sendSms)
        {
            StringBuilder payload = new StringBuilder();
            // Roles go through StringUtil.ToString with ',' or become empty when the array is
            // null. The mail and sms flags are True or False, and mailtype passes through
            // StringUtil.NotNull.
            payload.AppendFormat(@"<payload><path node=""{0}"" pwd=""{1}"" roles=""{2}"" mail=""{3}"" sms=""{4}"" mailtype=""{5}""/></payload>",
                XmlHelper.EscapeSpecialChars(path),
                createPassword.ToString(),
                applyToRoles != null ? StringUtil.ToString(applyToRoles, ',') : "",
                sendMail, sendSms, StringUtil.NotNull(mailTypeField));
            WelronixMessage msg = new WelronixMessage("sendregmail", source, welronixPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        #endregion 
        
        #region Report messaging support...

        public string SendRenderReport(IMessageCallback sender, string reportName, ReportRenderFormat format, bool myReports, DateTime fromPeriod, DateTime toPeriod)
        {
            // Both period limits are converted with DateTime.ToFileTime, which gives a UTC count
            // of 100-nanosecond intervals since 1601-01-01 and converts local times to UTC first.
            // The attributes carry those long values, not formatted dates.
            string payload = string.Format(@"<payload><report name=""{0}"" format=""{1}"" myreports=""{2}"" from=""{3}"" to=""{4}""/></payload>",
                reportName, format.ToString(), myReports.ToString(), fromPeriod.ToFileTime(), toPeriod.ToFileTime());
            WelronixMessage msg = new WelronixMessage("renderreport", source, welronixRptPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetReportList(IMessageCallback sender)
        {
            // string.Format with no placeholders returns its text unchanged, so this is an empty
            // payload element.
            string payload = string.Format(@"<payload/>");
            WelronixMessage msg = new WelronixMessage("getreportlist", source, welronixRptPluginDestination, payload.ToString(), sender != null);
            return PostMessage(sender, msg);
        }

        public string SendGetReportSubscriptionList(IMessageCallback sender)
        {
            // Empty payload element for the subscription list.
            string payload = string.Format(@"<payload/>");
            WelronixMessage msg = new WelronixMessage("getreportsubscriptionlist", source, welronixRptPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendCreateReportSubscription(IMessageCallback sender, WelronixReportSubscription subscription)
        {
            // Sends the serialized subscription using the Inner write type.
            string payload = @"<payload>" + subscription.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("createreportsubscription", source, welronixRptPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }
        
        public string SendUpdateReportSubscription(IMessageCallback sender, WelronixReportSubscription subscription)
        {
            // Update uses the same Inner serialization as create.
            string payload = @"<payload>" + subscription.XmlWrite(new XmlDocument(), XmlWriteType.Inner).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("updatereportsubscription", source, welronixRptPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendDeleteReportSubscription(IMessageCallback sender, WelronixReportSubscription subscription)
        {
            // Delete serializes with XmlWriteType.Outer instead of Inner, so its payload follows
            // whatever the Outer mode of the subscription writer emits.
            string payload = @"<payload>" + subscription.XmlWrite(new XmlDocument(), XmlWriteType.Outer).OuterXml + "</payload>"; 
            WelronixMessage msg = new WelronixMessage("deletereportsubscription", source, welronixRptPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion

        #region Applications messaging support...

        public string SendDiscoveredApps(IMessageCallback sender, List<GenericApp> discoveredApps)
        {
            XmlDocument doc = new XmlDocument();
            // The discoveredapps element becomes the document root, and each app node, created
            // with the same document, is appended under it. The payload therefore holds a single
            // wrapper element.
            XmlNode appsNode = doc.AppendChild(doc.CreateElement("discoveredapps"));
            // An empty list leaves discoveredapps empty, and a null list throws on ForEach.
            discoveredApps.ForEach(a => appsNode.AppendChild(a.XmlWrite(doc, XmlWriteType.Inner)));
            string payload = string.Format(@"<payload>{0}</payload>", appsNode.OuterXml);
            WelronixMessage msg = new WelronixMessage("discoveredapps", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        public string SendExpandManagedConfiguration(IMessageCallback sender, string payload)
        {
            // The caller's text is wrapped in payload tags as given and must be well-formed
            // markup.
            string msgpayload = string.Format(@"<payload>{0}</payload>", payload);
            WelronixMessage msg = new WelronixMessage("expandmanagedconfiguration", source, welronixPluginDestination, msgpayload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion
        
        #region test messages...
        
        public string SendTestRead(IMessageCallback sender, int sizeInKb, bool cdata, int depth)
        {
            // The size in kilobytes goes into the write attribute, with cdata as True or False and
            // the depth as a number, under the testconnection command.
            string payload = string.Format(@"<payload><test write=""{0}"" cdata=""{1}"" depth=""{2}""/></payload>",
                sizeInKb, cdata.ToString(), depth);
            WelronixMessage msg = new WelronixMessage("testconnection", source, welronixPluginDestination, payload, sender != null);
            return PostMessage(sender, msg);
        }

        #endregion 
    }
}
