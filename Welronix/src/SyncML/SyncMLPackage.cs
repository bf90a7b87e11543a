using System;
using System.Collections.Generic;
using Welronix.SyncML.Elements;
using Welronix.SyncML.Commands;
using System.Xml;
using System.IO;
using Welronix.SyncML;
using Welronix.Wbxml;
using Welronix.Wbxml.CodeSpaces;


namespace Welronix.SyncML
{

    /// <summary>
    /// Represents a SyncMLPackage which can either be a SyncMLRequest or a SyncMLReponse
    /// </summary>
    public class SyncMLPackage
    {
        /// <summary>
        /// Compared with ordinal equality in the request constructor, so a content type with
        /// different casing or a charset suffix is rejected rather than matched.
        /// </summary>
        private static string CONTENT_TYPE_XML = "application/vnd.syncml.dm+xml";
        private static string CONTENT_TYPE_WBXML = "application/vnd.syncml.dm+wbxml";

        public WBXMLDocument Document { get; private set; }
        public string ContentType { get; private set; }
        public List<SyncMLCommand> Commands { get; private set; }
        public List<Welronix.SyncML.Elements.Results> Results { get; private set; }
        // one for each command including the SyncHdr command
        private List<Welronix.SyncML.Elements.Status> statusObjects;
        public SyncHdr Header { get; private set; }
        public bool IsAuthenticated { get; private set; }
        public bool Final { get; set; }
        /// <summary>
        /// If false indicates that this is a request.
        /// Response packages must be created using PrepareResponsePackage
        /// </summary>
        public bool IsResponse { get; private set; }
        ISyncMLSecurity syncMLSecurity;
        /// <summary>
        /// CmdIDs start at 2 and are shared by status objects and added commands, so every element
        /// of one response gets a distinct, rising id.
        /// </summary>
        private int nextCmdID = 2;

        /// <summary>
        /// Indicates whether the package contains any new 
        /// commands appended after preparation of a response
        /// </summary>
        public bool HasNewCommands { get; private set; }

        /// <summary>
        /// Returns the session if the package has been authenticated
        /// null otherwise.
        /// </summary>
        public ISyncMLSession AuthenticatedSession { get; private set; }

        /// <summary>
        /// Creates a new empty SyncMLPackage
        /// </summary>
        /// <param name="isResponse">indicates whether the package is a response</param>
        private SyncMLPackage(bool isResponse)
        {
            // Shared by both constructors; the lists start empty, never null, so callers can
            // enumerate them without checks.
            IsResponse = isResponse;
            Commands = new List<SyncMLCommand>();
            Results = new List<Welronix.SyncML.Elements.Results>();
            statusObjects = new List<Welronix.SyncML.Elements.Status>();
            AuthenticatedSession = null;
            Final = false;
            HasNewCommands = false;
        }

       
        /// <summary>
        /// Creates a new instance of a SyncMLPackage
        /// </summary>
        /// <param name="inStream">the stream containing the SyncMLPackage content</param>
        /// <param name="contentType">
        /// The content type of the package.
        /// Accepted values are:
        ///  "application/vnd.syncml.dm+wbxml" and "application/vnd.syncml.dm+xml"
        /// </param>
        private SyncMLPackage(Stream inStream, string contentType, ISyncMLSecurity syncMLSecurity)
            : this(false) // request
        {
            // The content type is stored before it is validated; an empty or unsupported value
            // still throws, so no package escapes with it.
            ContentType = contentType;
            this.syncMLSecurity = syncMLSecurity;
            if (String.IsNullOrEmpty(contentType))
            {
                throw new ArgumentException("Content type must not be empty");
            }

            // The format is chosen by exact content type; anything else throws, so a package
            // always has a loaded document once construction succeeds.
            Document = new WBXMLDocument();
            if (contentType.Equals(CONTENT_TYPE_WBXML))
            {
                Document.LoadWBXML(inStream, new Welronix.Wbxml.CodeSpaces.SyncML());
            }
            else if (contentType.Equals(CONTENT_TYPE_XML))
            {
                Document.Load(inStream);
            }
            else
            {
                throw new ArgumentException(
                    String.Format("Content type '{0}' not supported",
                    contentType));
            }

            // Must run before authentication, because authentication reads Header and the Alert
            // command that this call fills in.
            XmlToSyncMLObjects();

            // try authentication
            if (syncMLSecurity != null)
            {
                // With no security object the package stays unauthenticated and
                // AuthenticatedSession stays null.
                ISyncMLSession authSession;
                // Cred data travels as Base64; a missing Cred or Data element passes null
                // credentials to the security object instead of failing here.
                byte[] cred = null;
                if (Header.Cred != null && Header.Cred.Data != null)
                {
                    cred = Convert.FromBase64String(Header.Cred.Data);
                }

                // The assignment inside the condition records the result even when authentication
                // fails, so IsAuthenticated is always set whenever a security object is given.
                if (IsAuthenticated = syncMLSecurity.AuthenticatePackage(this, IsClientInitiatedMgmt(), cred,  out authSession))
                {
                    AuthenticatedSession = authSession;
                }
            }
        }

        
        /// <summary>
        /// Creates a new SyncMLPackage to be posted as a response
        /// This method depends on FindStatus.
        /// </summary>
        /// <returns></returns>
        public SyncMLPackage PrepareResponsePackage()
        {
            // Only a parsed request can be answered; a response built from a response would have
            // no request commands to acknowledge.
            if (IsResponse)
            {
                throw new InvalidOperationException("Can only prepare response on a SyncMLPackage that is a request");
            }

            SyncMLPackage ret = new SyncMLPackage(true);
            byte[] respMd5Digest = null;

            // new header for response
            ret.ContentType = this.ContentType;
            // The response carries over the request's authentication result and security object so
            // later steps judge it the same way.
            ret.AuthenticatedSession = AuthenticatedSession;
            ret.IsAuthenticated = IsAuthenticated;
            ret.syncMLSecurity = syncMLSecurity;

            // Stays null unless the request's SyncHdr status holds a challenge; the digest for the
            // response header is then computed with no next nonce.
            byte[] requestNextNonce = null;
            Welronix.SyncML.Elements.Status syncHdrStatus;
            if (null != (syncHdrStatus = FindStatus(SyncMLTag.SyncHdr)))
            {
                if (syncHdrStatus.Chal != null)
                {
                    // NextNonce arrives Base64-encoded; a Chal without Meta or with malformed
                    // Base64 throws here.
                    requestNextNonce = Convert.FromBase64String(syncHdrStatus.Chal.Meta.NextNonce);
                }
            }

            if (syncMLSecurity != null)
            {
                respMd5Digest = syncMLSecurity.RequestMd5Digest(this, requestNextNonce, true);
            }

            
            // The response header is derived from the request header, with the digest (or null
            // without a security object).
            ret.Header = Header.PrepareResponseHeader(respMd5Digest);

            // add status object for SyncHdr
            ret.statusObjects.Add(Header.RequestStatusObject(Header.MsgID, ret.nextCmdID++));

            // add status objects for commands
            foreach (SyncMLCommand cmd in Commands)
            {
                // Statuses are numbered right after the SyncHdr status, so with three request
                // commands the statuses get CmdIDs 2 to 5 and the next added command gets 6.
                ret.statusObjects.Add(cmd.RequestStatusObject(Header.MsgID, ret.nextCmdID++));
            }
            return ret;
        }

      
        /// <summary>
        /// Makes the response final without writing it.
        /// </summary>
        public void FinalizeResponsePackage()
        {
            // Sets Final and rebuilds the document without writing anything out.
            FinalizeResponsePackage(null);
        }

        /// <summary>
        /// Makes the response final and if outStream is not null writes 
        /// it in the content type specified by the constructor.
        /// </summary>
        /// <param name="outStream">
        /// If not null the package is written this stream in the content type 
        /// specified in the constructor <see cref="ContentType"/>
        /// </param>
        public void FinalizeResponsePackage(Stream outStream)
        {
            if (!IsResponse)
            {
                throw new InvalidOperationException("Cannot finalize. SyncMLPackage is not a response");
            }
            // Set before the document is rebuilt so SyncMLObjectsToXml appends the Final element.
            Final = true;

            // A fresh document each time, so finalizing twice gives one SyncML root rather than
            // two.
            Document = new WBXMLDocument();
            SyncMLObjectsToXml();

            if (outStream != null)
            {
                // Any content type other than WBXML is written as plain XML.
                if (ContentType.Equals(CONTENT_TYPE_WBXML))
                {
                    Document.SaveWBXML(outStream, new Welronix.Wbxml.CodeSpaces.SyncML());
                }
                else
                {
                    Document.Save(outStream);
                }
            }
        }

        /// <summary>
        /// Same as AddCommand(command), returning the CmdID through an out parameter; used to fill
        /// the array slots when grouping.
        /// </summary>
        public void AddCommand(SyncMLCommand command, out int cmdId)
        {
            cmdId = AddCommand(command);
        }

        /// <summary>
        /// Adds a SyncMLCommand to the package and sets its CmdID if it's 0. 
        /// This method can only be called for packages marked as responses
        /// </summary>
        /// <param name="command"></param>
        public int AddCommand(SyncMLCommand command)
        {
            if (!IsResponse)
            {
                throw new InvalidOperationException("SyncML commands can only be added to a response package");
            }

            if (command == null)
            {
                throw new NullReferenceException("SyncMLCommand must not be null");
            }
            // A nonzero CmdID set by the caller is kept as is and does not advance nextCmdID, so
            // it may clash with generated ids.
            if (command.CmdID == 0)
            {
                command.CmdID = nextCmdID++;
            }
            Commands.Add(command);
            // Marks the response as having commands beyond the statuses made in
            // PrepareResponsePackage.
            HasNewCommands = true;
            return command.CmdID;
        }

        /// <summary>
        /// Adds a SyncMLCommandSet to the package
        /// </summary>
        /// <param name="commandSet"></param>
        /// <param name="grouping"></param>
        /// <returns>An array of cmdIds which was generated based on grouping and commandSet</returns>
        public int[] AddCommand(SyncMLCommandSet commandSet, SyncMLGrouping grouping)
        {
            if (!IsResponse)
            {
                throw new InvalidOperationException("SyncML command sets can only be added to a response package");
            }

            if (commandSet == null)
            {
                throw new NullReferenceException("SyncMLCommandSet must not be null");
            }

            // An empty set is refused so an Atomic or Sequence is never added with no children.
            if (commandSet.Count == 0)
            {
                throw new InvalidOperationException("SyncMLCommandSet contains no commands");
            }

            // calculate number of cmdIds that will be returned
            int retSize = commandSet.Count;
            int index = 0;
            if (grouping != SyncMLGrouping.None)
            {
                retSize++;
            }

            List<SyncMLCommand> commandList;
            int[] returnedCmdIds = new int[retSize];
            switch (grouping)
            {
                case SyncMLGrouping.Atomic:
                    // The container's id is taken before its children's, so it is lower than every
                    // child id.
                    Atomic atomic = new Atomic(nextCmdID++);
                    AddCommand(atomic, out returnedCmdIds[index++]);
                    commandList = atomic.Commands;
                    break;
                case SyncMLGrouping.Sequence:
                    Sequence sequence = new Sequence(nextCmdID++);
                    AddCommand(sequence, out returnedCmdIds[index++]);
                    commandList = sequence.Commands;
                    break;
                default:
                    // Without grouping the commands go straight into the package, one after
                    // another.
                    commandList = this.Commands;
                    break;
            }

            foreach (SyncMLCommand cmd in commandSet)
            {
                // Same rule as the single-command overload: only zero ids are replaced.
                if (cmd.CmdID == 0)
                {
                    cmd.CmdID = nextCmdID++;
                }
                returnedCmdIds[index++] = cmd.CmdID;
                // Children of a group go into the container's list, not the package list, so
                // FindCommand on the package does not see them.
                commandList.Add(cmd);
            }
            HasNewCommands = true;
            return returnedCmdIds;
        }

        /// <summary>
        /// Tries to retrieve the alert code from the package
        /// Only available if the package is not a response and 
        /// contains an Alert command
        /// </summary>
        /// <param name="alertCode"></param>
        /// <returns>True if sucessful False otherwise</returns>
        public bool TryGetAlertCode(out SyncMLAlertCode alertCode)
        {
            // Alert codes are only read from requests; a response throws instead of returning
            // false.
            if (IsResponse)
            {
                throw new Exception("A client initiated management session can not be a respone");
            }
            
            // Only the first Alert in the package is checked, including one inside a Sequence or
            // Atomic, since those children are also added to Commands when parsing.
            SyncMLCommand command = FindCommand(SyncMLTag.Alert);
            if (command != null && command is Alert)
            {
                alertCode = ((Alert)command).Data;
                return true;
            }
            // The out value on failure is only a placeholder; callers must use the return value.
            alertCode = SyncMLAlertCode.SessionAbort;
            return false;
        }

        /// <summary>
        /// Checks if this package is a client initiated management session
        /// </summary>
        /// <returns></returns>
        public bool IsClientInitiatedMgmt()
        {
            SyncMLAlertCode alertCode;
            // Called from the request constructor, so it must not be used on responses, which
            // TryGetAlertCode rejects.
            if (TryGetAlertCode(out alertCode) && alertCode == SyncMLAlertCode.ClientInitiatedMgmt)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Convenient method for accessing/setting the status object under the SyncHdr command.
        /// Normally the status would only reflect the server/client's current authentication status.
        /// For this reason the setter only applies to responses otherwise an exception is thrown.
        /// </summary>
        public StatusCode Status
        {
            get
            {
                // With no SyncHdr status the getter reports OK rather than an error.
                StatusCode ret = StatusCode.OK;
                SyncML.Elements.Status status;
                if (null != (status = FindStatus(SyncMLTag.SyncHdr)))
                {
                    ret = status.Data;
                }
                return ret;
            }
            set
            {
                if (!IsResponse)
                {
                    throw new Exception("Session status can only be set in a response");
                }

                // Without a SyncHdr status the value is silently dropped; after
                // PrepareResponsePackage that status always exists.
                SyncML.Elements.Status status;
                if (null != (status = FindStatus(SyncMLTag.SyncHdr)))
                {
                    status.Data = value;
                }
            }
        }

        /// <summary>
        /// Finds the first command with the specified tag
        /// </summary>
        /// <param name="commandTag"></param>
        /// <returns></returns>
        public Welronix.SyncML.Commands.SyncMLCommand FindCommand(SyncMLTag commandTag)
        {
            SyncMLCommand foundCmd = null;
            // A tag that maps to no name matches nothing and gives null.
            String cmdString = SyncMLMapper.StringFromTag(commandTag);
            if (!String.IsNullOrEmpty(cmdString))
            {
                foreach (SyncMLCommand cmd in Commands)
                {
                    if (cmd.Name.Equals(cmdString))
                    {
                        foundCmd = cmd;
                        break;
                    }
                }
            }
            return foundCmd;
        }

        /// <summary>
        /// Finds the first status object with the specified tag
        /// </summary>
        /// <param name="commandTag"></param>
        /// <returns></returns>
        public Welronix.SyncML.Elements.Status FindStatus(SyncMLTag commandTag)
        {
            SyncML.Elements.Status foundStatus = null;
            String cmdString = SyncMLMapper.StringFromTag(commandTag);
            if (!String.IsNullOrEmpty(cmdString))
            {
                // Statuses from a request are kept only for reading; they are never written back,
                // since only responses output statuses.
                foreach (SyncML.Elements.Status status in statusObjects)
                {
                    if (status.Cmd.Equals(cmdString))
                    {
                        foundStatus = status;
                        break;
                    }
                }
            }
            return foundStatus;
        }

        /// <summary>
        /// Searches for a status object with a reference to the given commands id
        /// </summary>
        /// <param name="cmdRefId"></param>
        /// <returns></returns>
        public Welronix.SyncML.Elements.Status FindStatus(int cmdRefId)
        {
            Welronix.SyncML.Elements.Status status = null;
            foreach (SyncML.Elements.Status s in statusObjects)
            {
                // Returns the first status for this id; statuses from earlier messages with the
                // same CmdRef are not told apart.
                if (s.CmdRef == cmdRefId)
                {
                    status = s;
                    break;
                }
            }
            return status;
        }

        /// <summary>
        /// Searches for a results object with a reference to the given commands id
        /// </summary>
        /// <param name="cmdRefId"></param>
        /// <returns></returns>
        public Welronix.SyncML.Elements.Results FindResults(int cmdRefId, out StatusCode statusCode)
        {
            Welronix.SyncML.Elements.Results resultsFound = null;
            // A missing status yields BadRequest, so a caller can't tell "no status" from a real
            // BadRequest.
            statusCode = StatusCode.BadRequest;

            // find status for the given commands id
            Welronix.SyncML.Elements.Status statusFound;
            if (null != (statusFound = FindStatus(cmdRefId)))
            {
                statusCode = statusFound.Data;
            }

            // find results for the given commands id, but only if the status is ok
            if (statusCode == StatusCode.OK)
            {
                foreach (SyncML.Elements.Results r in Results)
                {
                    if (r.CmdRef == cmdRefId)
                    {
                        resultsFound = r;
                        break;
                    }
                }
            }
            return resultsFound;
        }

        public Welronix.SyncML.Elements.Item FindResultsItem(String locUri)
        {
            Welronix.SyncML.Elements.Item itemFound = null;

            if (Results != null)
            {

                foreach (SyncML.Elements.Results r in Results)
                {
                    if (r.Items != null)
                    {
                        // Matching ignores case; an item without a Source or LocURI throws.
                        foreach (SyncML.Elements.Item i in r.Items)
                        {
                            if (i.Source.LocURI.Equals(locUri, StringComparison.InvariantCultureIgnoreCase))
                            {
                                itemFound = i;
                                // This break leaves only the inner loop, so the search goes on
                                // through later Results and the last match wins.
                                break;
                            }
                        }
                    }
                }
            }
            return itemFound;
        }

        /// <summary>
        /// Creates a new package
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static SyncMLPackage CreateFromStream(Stream inStream, string contentType)
        {
            // Without a security object the package is parsed but never authenticated.
            return new SyncMLPackage(inStream, contentType, null);
        }

        public static SyncMLPackage CreateFromStream(Stream inStream, string contentType, ISyncMLSecurity syncMLSecurity)
        {
            return new SyncMLPackage(inStream, contentType, syncMLSecurity);
        }

        #region ToFromXml
        private void XmlToSyncMLObjects()
        {
            // verify valid syncml document
            XmlNode node = Document.DocumentElement;
            // The prefixes only serve the XPath lookups below; the document's own prefixes do not
            // matter.
            XmlNamespaceManager xmlNsManager = new XmlNamespaceManager(Document.NameTable);
            xmlNsManager.AddNamespace("s", SyncMLMapper.NameSpace);
            xmlNsManager.AddNamespace("m", SyncMLMapper.MetaInfNameSpace);
            // The root is checked by qualified name, so a prefixed root element fails this check.
            if (!node.Name.Equals("SyncML"))
            {
                throw new InvalidDataException(
                    String.Format("Document element is '{0}'. Expected 'SyncML'", node.Name));
            }

            if (null == (node = Document.DocumentElement.SelectSingleNode("s:SyncHdr", xmlNsManager)))
            {
                throw new InvalidDataException("SyncML header not found");
            }
            Header = (SyncHdr)new SyncHdr().FromXml(node);

            if (null == (node = Document.DocumentElement.SelectSingleNode("s:SyncBody", xmlNsManager)))
            {
                throw new InvalidDataException("SyncML body not found");
            }
            // Child commands are walked in document order, which decides status and command order.
            XmlToSyncMLCommands(node.ChildNodes);
        }

        private void XmlToSyncMLCommands(XmlNodeList xmlNodeList)
        {
            SyncMLTag tag;
            foreach (XmlNode node in xmlNodeList)
            {
                // Any body element without a mapping aborts parsing, so unknown commands are never
                // silently ignored.
                if (SyncMLTag.RAW == ((tag = SyncMLMapper.TagFromString(node.Name))))
                {
                    throw new Exception(String.Format("Command '{0}' couldn't be mapped", node.Name));
                }

                switch (tag)
                {
                    case SyncMLTag.Status:
                        statusObjects.Add((Status)(new Status().FromXml(node)));
                        break;
                    case SyncMLTag.Sequence:
                        Commands.Add((Sequence)new Sequence().FromXml(node)); // intended cast error
                        // A Sequence's children are also added flat to Commands, after the
                        // Sequence itself.
                        XmlToSyncMLCommands(node.ChildNodes); // recursive
                        break;
                    case SyncMLTag.Atomic:
                        Commands.Add((Atomic)new Atomic().FromXml(node)); // intended cast error
                        XmlToSyncMLCommands(node.ChildNodes); // recursive
                        break;
                    case SyncMLTag.Alert:
                        Commands.Add((Alert)new Alert().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Replace:
                        Commands.Add((Replace)new Replace().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Get:
                        Commands.Add((Get)new Get().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Add:
                        Commands.Add((Add)new Add().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Delete:
                        Commands.Add((Delete)new Delete().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Exec:
                        Commands.Add((Exec)new Exec().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Results:
                        Results.Add((Results)new Results().FromXml(node)); // intended cast error
                        break;
                    case SyncMLTag.Final:
                        // The Final element sets the flag; its position in the body does not
                        // matter.
                        Final = true;
                        break;
                }
            }
        }

        private void SyncMLObjectsToXml()
        {
            XmlNode node;
            // The root is created in the SyncML namespace, and the header must be added before the
            // body so the output has SyncHdr then SyncBody.
            XmlNode syncMLNode = Document.CreateElement("SyncML", SyncMLMapper.NameSpace);
            Document.AppendChild(syncMLNode);

            //
            // header
            //
            Header.ToXml(syncMLNode);

            //
            // body
            //
            node = Document.CreateElement("SyncBody", SyncMLMapper.NameSpace);
            syncMLNode.AppendChild(node);

            // Statuses are written before commands, matching the CmdID order given in
            // PrepareResponsePackage.
            if (IsResponse && statusObjects != null)
            {
                foreach (SyncML.Elements.Status s in statusObjects)
                {
                    s.ToXml(node);
                }
            }

            foreach (SyncMLCommand cmd in Commands)
            {
                cmd.ToXml(node);
            }

            // Final is always the last child of the body.
            if (Final)
            {
                node.AppendChild(Document.CreateElement("Final", SyncMLMapper.NameSpace));
            }
        }

        #endregion

    }
}
