/*
 * Converts between WBXML byte streams and the XmlDocument tree it extends. Loading reads the
 * header (version, public identifier or a string-table reference to it, character set and string
 * table) and picks a registered code space that accepts the identifier. It then walks the body
 * tokens, appending elements and text under a current node that moves down on elements with
 * content and back up on END. Saving writes the same header fields and recurses through element
 * and text nodes, emitting SWITCH_PAGE whenever a name lives on another code page.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

#endregion

namespace Welronix.Wbxml
{
    public class WBXMLDocument : XmlDocument
    {

        #region Properties

        public WBXMLVersion Version { get; set; }

        public int PublicIdentifier { get; set; }

        public Encoding Encoding { get; set; }

        public StringTable StringTable { get; set; }

        public bool SuppressDeclaration { get; set; }

        #endregion

        #region Fields

        private List<CodeSpace> availableCodeSpaces = new List<CodeSpace>();
        /// <summary>
        /// The code space chosen by the last load or save; both the body reader and WriteWBXMLNode
        /// use it and change its selected page as they go.
        /// </summary>
        private CodeSpace codeSpace;

        #endregion

        #region Constructors

        public WBXMLDocument()
            : base()
        {
            // Defaults are version v12, UTF-8, and no XML declaration added on load;
            // PublicIdentifier stays 0 until a code space is added or a document is loaded.
            Version = WBXMLVersion.v12;
            Encoding = Encoding.UTF8;
            SuppressDeclaration = true;

            this.StringTable = new StringTable();
        }

        public WBXMLDocument(WBXMLVersion version)
            : this()
        {
            Version = version;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null argument is ignored, and code spaces are deduplicated by their default public
        /// identifier, so a second instance with the same identifier is dropped. The first code
        /// space added sets PublicIdentifier only while it is still 0, so an identifier set earlier
        /// is kept.
        /// </summary>
        public void AddCodeSpace(CodeSpace codeSpace)
        {
            if (codeSpace != null)
            {
                foreach (CodeSpace cs in availableCodeSpaces)
                {
                    // Don't add more than one of the same codespace
                    if (cs.GetDefaultPublicIdentifier() == codeSpace.GetDefaultPublicIdentifier())
                    {
                        return;
                    }
                }

                availableCodeSpaces.Add(codeSpace);

                // Set the PublicIdentifier to first code space added
                if (PublicIdentifier == 0)
                {
                    PublicIdentifier = codeSpace.GetDefaultPublicIdentifier();
                }
            }
        }

        /// <summary>
        /// Returns the first registered code space, in registration order, that accepts the
        /// identifier. The argument is an int on save and on load with a nonzero identifier, or the
        /// string taken from the string table when the identifier is deferred; null means none
        /// matched.
        /// </summary>
        private CodeSpace MapCodeSpace(object publicIdentifier)
        {
            // Find which codespace this document uses, we could use multiple codespaces
            foreach (CodeSpace cs in availableCodeSpaces)
            {
                if (cs.SupportsPublicIdentifier(publicIdentifier))
                {
                    return cs;
                }
            }

            return null;
        }

        #region Load Document

        /// <summary>
        /// Loads the document from a WBXML stream using the supplied code space
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="codeSpace"></param>
        public void LoadWBXML(System.IO.Stream inStream, CodeSpace codeSpace)
        {
            LoadWBXML(inStream, new CodeSpace[] { codeSpace });
        }

        public void LoadWBXML(System.IO.Stream inStream, CodeSpace[] codeSpaces)
        {
            if (codeSpaces != null)
            {
                foreach (CodeSpace cs in codeSpaces)
                {
                    AddCodeSpace(cs);
                }
            }

            LoadWBXML(inStream);
        }

        public void LoadWBXML(System.IO.Stream inStream)
        {
            int data;
            int stringTableRef = 0;
            XmlNode currentXmlNode = this;

            // Existing children and strings are cleared so a load replaces the document's content
            // rather than appending to it.
            this.RemoveAll();
            this.StringTable.Clear();

            BufferedStream bufferedStream = new BufferedStream(inStream, 8 * 1024);

            // Version
            if (!Enum.IsDefined(typeof(WBXMLVersion), (data = bufferedStream.ReadByte())))
            {
                throw new WBXMLException("Unsupported WBXML version");
            }
            this.Version = (WBXMLVersion)data;

            // Public ID
            PublicIdentifier = ReadMultiByteAsInt(bufferedStream);

            // An identifier of 0 means the real identifier is a string in the string table, and
            // the next multi-byte integer is that string's byte offset.
            if (PublicIdentifier == 0)
            {
                // Publid ident is deffered and follows
                stringTableRef = ReadMultiByteAsInt(bufferedStream);
            }

            // Document character set
            Encoding = CharacterSets.GetEncoding(ReadMultiByteAsInt(bufferedStream));

            // String Table
            int stringTableLength = ReadMultiByteAsInt(bufferedStream);
            // A zero length leaves the table empty as cleared above; otherwise exactly that many
            // bytes are read and split into strings keyed by offset.
            if (stringTableLength > 0)
            {
                byte[] stringTable = new byte[stringTableLength];
                for (int i = 0; i < stringTable.Length; i++) { stringTable[i] = (byte)bufferedStream.ReadByte(); }

                this.StringTable.Create(stringTable, this.Encoding);
            }

            // Locate an available code page
            if (PublicIdentifier != 0)
            {
                // If we have the public identifier, use that to 
                // locate the correct code page

                codeSpace = MapCodeSpace(PublicIdentifier);
            }
            else
            {
                // otherwise, try to use the referenced string
                // to locate the correct code space

                codeSpace = MapCodeSpace(this.StringTable.GetStringByIndex(stringTableRef));
            }

            if (codeSpace == null)
            {
                throw new WBXMLException("No suitable code space found");
            }

            // Loaded stringtable and version and public identifier, if we're at the end of the
            // stream, there's no body so no point in continuing
            if (bufferedStream.CanSeek && bufferedStream.Position == bufferedStream.Length)
            {
                // This check only runs on seekable streams; for others an empty body reads as zero
                // tokens and leaves the document without elements.
                throw new WBXMLException("WBXML document contains no body");
            }

            // Select the first code page
            codeSpace.SelectedCodePage = CodeSpace.FIRST_CODEPAGE;

            //
            // Body
            //

            // Write the xml declaration/doc info
            if (!SuppressDeclaration)
            {
                // WebName gives the declared encoding name, e.g. "utf-8" for UTF-8.
                string encodingAsString = this.Encoding.WebName;
                XmlDeclaration xmldecl = this.CreateXmlDeclaration("1.0", encodingAsString, null);
                currentXmlNode.AppendChild(xmldecl);
            }

            // Read body
            while ((data = bufferedStream.ReadByte()) != -1)
            {
                // Any byte value defined in GlobalTokens is handled here before tag bits are
                // examined, so such values are never read as element tags.
                if (IsGlobalToken(data))
                {
                    switch ((GlobalTokens)data)
                    {
                        case GlobalTokens.SWITCH_PAGE:

                            // Change code page, next read byte is ID of code page
                            int codePage = bufferedStream.ReadByte();
                            // The setter validates any page other than 0 against the code space,
                            // so an unknown page id throws IndexOutOfRangeException.
                            codeSpace.SelectedCodePage = codePage;
                            break;

                        case GlobalTokens.END:
                            // Closes the current element by moving up to its parent; only elements
                            // with the content bit were made current, so END tokens pair with
                            // those.
                            currentXmlNode = currentXmlNode.ParentNode;
                            break;

                        case GlobalTokens.STR_I:

                            // One or more characters follow
                            currentXmlNode.AppendChild(CreateTextNode(ReadInlineString(bufferedStream)));

                            break;

                        // The operand is a byte offset that must be the start of a string, e.g. 3
                        // for "c" in a table of 'a','b',0,'c',0.
                        case GlobalTokens.STR_T:

                            // A reference to the value we previously read into the string table
                            if (StringTable.Length == 0) throw new WBXMLException("Found reference to string table but no string table exists");

                            // Locate referened string in table
                            string stringFromTable = this.StringTable.GetStringByIndex(ReadMultiByteAsInt(bufferedStream));

                            if (stringFromTable == null) throw new WBXMLException("String not found in string table");

                            // Write the string to the source
                            currentXmlNode.AppendChild(CreateTextNode(stringFromTable));

                            break;

                        case GlobalTokens.OPAQUE:

                            // This should be a binary block of data
                            int dataLength = ReadMultiByteAsInt(bufferedStream);
                            // Reads until dataLength bytes arrive or the stream ends, then decodes
                            // the buffer with the document encoding into the current node's
                            // InnerText, which replaces that node's existing children.
                            byte[] buf = new byte[dataLength];
                            int read = 0, n;
                            while (read < dataLength && (n = bufferedStream.Read(buf, read, dataLength - read)) > 0)
                                read += n;
                            currentXmlNode.InnerText = this.Encoding.GetString(buf);

                            break;

                        default:
                            throw new WBXMLException(String.Format("Global token '{0}' not implemented", ((GlobalTokens)data).ToString()));
                    }
                }
                else
                {
                    // Is this is a 'NON-GLOBAL' TOKEN...
                    bool hasAttributes = ((data & 0x80) > 0);
                    // Bit 0x80 flags attributes, 0x40 flags content and the low six bits are the
                    // tag on the selected page; e.g. 0x45 is tag 0x05 with content.
                    bool hasContent = ((data & 0x40) > 0);
                    data &= 0x3F;

                    // Check if this token exists in the current code page
                    string elementName = codeSpace.GetToken(data);

                    // Write this element to the xml stream and 
                    // make it the current parent node
                    if (elementName != null)
                    {
                        // The element takes the namespace of the currently selected code page, so
                        // elements after a SWITCH_PAGE get that page's namespace.
                        XmlElement currentElement = this.CreateElement(elementName, codeSpace.NameSpace);
                        currentXmlNode.AppendChild(currentElement);

                        // Only elements with content or attributes become the current node; an
                        // element without them stays a leaf with no END token to consume.
                        if (hasContent || hasAttributes)
                        {
                            currentXmlNode = currentElement;
                            if (hasAttributes)
                            {
                                throw new WBXMLException("Attributes not supported. Must implement");
                            }
                        }
                    }
                    else
                    {
                        throw new WBXMLException(String.Format("Token tag '{0:X}' not found in code space", data));
                    }
                }
            }
        }

        #endregion

        #region Save Document

        public void SaveWBXML(System.IO.Stream outStream, CodeSpace codeSpace)
        {
            // The supplied code space is only registered; the one used is the first registered
            // code space that accepts PublicIdentifier.
            SaveWBXML(outStream, new CodeSpace[] { codeSpace });
        }

        public void SaveWBXML(System.IO.Stream outStream, CodeSpace[] codeSpaces)
        {
            if (codeSpaces != null)
            {
                foreach (CodeSpace cs in codeSpaces)
                {
                    AddCodeSpace(cs);
                }
            }

            SaveWBXML(outStream);
        }

        public void SaveWBXML(System.IO.Stream outStream)
        {
            // Output goes through an 8 KB buffer that is flushed at the end but not disposed, so
            // this method does not close the caller's stream.
            BufferedStream bufferedStream = new BufferedStream(outStream, 8 * 1024);

            if (Version == WBXMLVersion.Undefined) throw new WBXMLException("No WBXML version specified");
            // Saving writes only a numeric identifier, so 0, which on load signals a string-table
            // reference, is rejected.
            if (PublicIdentifier == 0) throw new WBXMLException("Public identifier is 0");

            // First locate the codespace to use based on the supplied public identifier
            if ((codeSpace = MapCodeSpace(PublicIdentifier)) == null)
            {
                throw new WBXMLException("No code space found for public identifier");
            }

            // Is the body missing?
            if (ChildNodes == null || ChildNodes.Count == 0)
            {
                // These are the document's top-level nodes; only elements and text among them
                // produce output, so a declaration or comment is skipped.
                throw new WBXMLException("WBXML document contains no body");
            }

            // Start writing WBXML Document

            // Write the version

            bufferedStream.WriteByte((byte)Version);

            // Write the Public Identifier

            WriteIntAsMultiByte(PublicIdentifier, bufferedStream);

            // Write character set
            WriteIntAsMultiByte(CharacterSets.GetMIBEnum(Encoding), bufferedStream);

            // Write string table
            if (this.StringTable.Length > 0)
            {
                // The written length is the encoded byte count of the whole table, followed by the
                // bytes; an empty table is written as a single zero length byte.
                byte[] table = this.StringTable.GetStringTable(this.Encoding);
                WriteIntAsMultiByte(table.Length, bufferedStream);
                bufferedStream.Write(table, 0, table.Length);
            }
            else
            {
                bufferedStream.WriteByte(0);
            }

            // Select proper code page (first one by default)
            codeSpace.SelectedCodePage = 0;

            // Write Body
            WriteWBXMLChildNodes(ChildNodes, bufferedStream);

            // Pushes the buffered bytes to outStream; without it the tail of the output could
            // remain in the buffer.
            bufferedStream.Flush();
        }

        protected void WriteWBXMLChildNodes(XmlNodeList xmlNodeList, Stream stream)
        {
            foreach (XmlNode xml in xmlNodeList)
            {
                WriteWBXMLNode(xml, stream);
            }
        }

        protected void WriteWBXMLNode(XmlNode xmlNode, Stream stream)
        {
            switch (xmlNode.NodeType)
            {
                case XmlNodeType.Element:

                    // Namespace declarations are carried by the code space, not written as attributes
                    bool hasAttributes = false;
                    // Attributes named xmlns or with the xmlns prefix are not counted, so
                    // namespace declarations do not trigger the attribute error below.
                    foreach (XmlAttribute attribute in xmlNode.Attributes)
                        hasAttributes |= attribute.Name != "xmlns" && attribute.Prefix != "xmlns";
                    bool hasContent = xmlNode.HasChildNodes;

                    // See if this element exists in the current codepage
                    int codePage;
                    // Pages are searched from 0 up and the first page containing the name wins, so
                    // a name present on several pages resolves to the lowest one.
                    if ((codePage = codeSpace.FindCodePageByToken(xmlNode.Name)) >= 0)
                    {
                        // We found the code page, switch to it if we need to
                        if (codePage != codeSpace.SelectedCodePage)
                        {
                            // SWITCH_PAGE plus the page byte is emitted only on a change, and the
                            // selected page is updated so later nodes on the same page need no
                            // switch.
                            stream.WriteByte((byte)GlobalTokens.SWITCH_PAGE);
                            stream.WriteByte((byte)codePage);
                            codeSpace.SelectedCodePage = codePage;
                        }
                    }
                    else
                    {
                        throw new WBXMLException(String.Format("Token with name '{0}' not found in code space", xmlNode.Name));
                    }

                    // Get the token for this name/page
                    byte tag = 0;
                    // A tag of 0 from the selected page is treated as not found.
                    if ((tag = codeSpace.GetTag(xmlNode.Name)) == 0)
                    {
                        throw new WBXMLException(String.Format("No tag found for token '{0}", xmlNode.Name));
                    }

                    if (hasAttributes)
                    {
                        throw new WBXMLException(String.Format("Attributes of '{0}' not supported. Must implement", xmlNode.Name));
                    }

                    if (hasContent)
                    {
                        // Sets the content bit that the loader reads as 0x40; no attribute bit is
                        // ever set because attributes throw above.
                        tag |= (byte)0x40;
                    }

                    // Write the tag
                    stream.WriteByte(tag);

                    // Children and a closing END are written only for elements with content,
                    // matching the loader, which makes only those the current node.
                    if (hasContent)
                    {
                        WriteWBXMLChildNodes(xmlNode.ChildNodes, stream);

                        // End node
                        stream.WriteByte((byte)GlobalTokens.END);
                    }
                    break;

                case XmlNodeType.Text:

					// Text is always written inline with STR_I in the document encoding, never as
					// a string table reference, and ends with the zero byte the loader stops at.
					string stringToWrite = xmlNode.Value;

					// Write inline string
					byte[] txtBytes = this.Encoding.GetBytes(stringToWrite);
					stream.WriteByte( (byte) GlobalTokens.STR_I);
					stream.Write(txtBytes, 0, txtBytes.Length);

					// Null terminated
					stream.WriteByte(0);

                    break;
            }
        }
        #endregion

        #region Primitive Methods

        protected bool IsGlobalToken(int data)
        {
            return Enum.IsDefined(typeof(GlobalTokens), data);
        }

        protected string ReadInlineString(Stream stream)
        {
            int data;
            int length = 0;
            byte[] buf = new byte[256];

            // Stops at a zero byte or at the end of the stream, growing the buffer by 256 bytes
            // each time it fills; e.g. storing the 256th byte grows it to 512.
            while ((data = stream.ReadByte()) > 0)
            {
                buf[length++] = (byte)data;

                if (length == buf.Length)
                {
                    byte[] newBuf = buf;
                    buf = new byte[length + 256];
                    Array.Copy(newBuf, buf, length);
                }
            }

            string s = Encoding.GetString(buf, 0, length);
            return s;
        }

        /// <summary>
        /// Reads a WBXML multi-byte integer of 7-bit groups, most significant first, where 0x80
        /// marks that more follow; e.g. 0x81 0x20 gives (1 &lt;&lt; 7) | 0x20 = 160. At most five
        /// bytes are read.
        /// </summary>
        protected int ReadMultiByteAsInt(Stream stream)
        {
            int value = 0;
            int data = 0;

            for (int i = 0; i < 5; i++)
            {
                data = stream.ReadByte();
                value = (value << 7) | (data & 0x7f);

                if ((data & 0x80) == 0)
                {
                    break;
                }
            }

            // Also reached at end of stream, since -1 from ReadByte has 0x80 set and keeps the
            // loop going through the fifth byte.
            if ((data & 0x80) > 0)
            {
                throw new WBXMLException("Unexpected data while parsing multi-byte int");
            }

            return value;
        }

        protected void WriteIntAsMultiByte(int value, Stream stream)
        {
            byte[] buf = new byte[5];
            int count = 0;

            // Groups are produced least significant first, with 0x80 set on all but the first one
            // produced, then reversed; e.g. 160 gives 0x20, 0x81 and is written as 0x81 0x20.
            while (value > 0)
            {
                byte data = (byte)(value & 0x7F);
                if (count > 0) data |= 0x80;

                buf[count++] = data;
                value >>= 7;
            }

            if (count > 0)
            {
                Array.Reverse(buf, 0, count);
                stream.Write(buf, 0, count);
            }
            else
            {
                // A value of zero or less writes a single zero byte.
                stream.WriteByte(0);
            }
        }

        #endregion
        #endregion
    }
}
