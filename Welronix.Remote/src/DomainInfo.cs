/*
 * Describes a server domain and converts it to and from an XML element named "domain". XmlWrite
 * emits every property as an attribute and XmlWriteTiny only status, name and culture. XmlRead
 * restores the properties and fills in defaults for missing attributes. Flags are kept as a bit
 * set with helpers to test, add and remove bits, and the status can be mapped onto a RemoteResult.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
	public class DomainInfo : IXmlReadWrite
	{
		public static string XMLNODENAME = "domain";

        public DomainInfo()
        {
        }

        /// <summary>
        /// Throws when XmlRead rejects the node, so an instance built this way has always been
        /// filled from a domain element.
        /// </summary>
        public DomainInfo(XmlNode node)
        {
            if (!this.XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// Changes whenever the server changes the domain, e.g. its access control list.
        /// </summary>
        public ulong Checksum { get; set; }

        public bool HasAcl { get; set; }

        public long StorageId { get; set; }

		public string Id { get; set; }

		public string Name { get; set; }

        public long Created { get; set; }

        public bool Enabled { get; set; }

        public bool Default { get; set; }

        public DomainStatus Status { get; set; }

        public long ServerId { get; set; }

        public ServerOption ServerOption { get; set; }

        public DomainFlag Flags { get; set; }

        public string Culture { get; set; }

        /// <summary>
        /// Returns true when f shares any bit with Flags, so for a combined f one matching bit is
        /// enough; Flags holding only A and f = A|B gives true.
        /// </summary>
        public bool HasFlag(DomainFlag f)
        {
            if ((this.Flags & f) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the bits of f; if all of them are already present Flags is left untouched.
        /// </summary>
        public void AddFlag(DomainFlag f)
        {
            if ((this.Flags & f) != f)
            {
                this.Flags |= f;
            }
        }

        public void SetFlags(DomainFlag flags)
        {
            this.Flags = flags;
        }

        public DomainFlag GetFlags()
        {
            return this.Flags;
        }

        /// <summary>
        /// Clears every bit of f once any of them is set, since HasFlag tests for overlap only.
        /// </summary>
        public void RemoveFlag(DomainFlag f)
        {
            if (HasFlag(f))
            {
                this.Flags &= ~f;
            }
        }

		#region IXmlReadWrite Members
		public virtual string XmlNodeName 
		{ 
			get 
			{
				return DomainInfo.XMLNODENAME;
			}
		}

        /// <summary>
        /// Writes all properties as attributes; Flags goes out as its enum text, which XmlRead
        /// splits back into names, and ServerOption goes out as its number, which XmlRead casts
        /// back.
        /// </summary>
        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement node = doc.CreateElement(DomainInfo.XMLNODENAME);

			XmlHelper.AppendAttribute(doc, node, "id", this.Id);
			XmlHelper.AppendAttribute(doc, node, "status", this.Status.ToString());
            XmlHelper.AppendAttribute(doc, node, "name", this.Name);
			XmlHelper.AppendAttribute(doc, node, "enabled", this.Enabled.ToString());
			XmlHelper.AppendAttribute(doc, node, "default", this.Default.ToString());
            XmlHelper.AppendAttribute(doc, node, "created", this.Created.ToString());
            XmlHelper.AppendAttribute(doc, node, "flags", this.Flags.ToString());
            XmlHelper.AppendAttribute(doc, node, "serverid", this.ServerId.ToString());
            XmlHelper.AppendAttribute(doc, node, "serveroption", ((int)this.ServerOption).ToString());
            XmlHelper.AppendAttribute(doc, node, "culture", this.Culture.NotNull());
            XmlHelper.AppendAttribute(doc, node, "checksum", this.Checksum.ToString());
            XmlHelper.AppendAttribute(doc, node, "acl", this.HasAcl);

			return node;
		}

        public virtual XmlNode XmlWriteTiny(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement node = doc.CreateElement(DomainInfo.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "status", this.Status.ToString());
            XmlHelper.AppendAttribute(doc, node, "name", this.Name);
            XmlHelper.AppendAttribute(doc, node, "culture", this.Culture.NotNull());
			return node;
		}

        public virtual bool XmlRead(XmlNode node)
		{
			// The node name is compared after lowering its case, so "Domain" is accepted too; any
			// other element makes the method return false without touching the properties.
			if (node.Name.ToLower().Equals(DomainInfo.XMLNODENAME))
			{
				this.Id = XmlHelper.GetAttribute(node, "id");
				this.Status = XmlHelper.GetAttributeAsEnum<DomainStatus>(node, "status", DomainStatus.Unknown);
                this.Name = XmlHelper.GetAttribute(node, "name");
				// A missing enabled or default attribute reads as true, unlike acl, which defaults
				// to false.
				this.Enabled = XmlHelper.GetAttributeAsBool(node, "enabled", true);
				this.Default = XmlHelper.GetAttributeAsBool(node, "default", true);
                this.Created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                this.ServerId = XmlHelper.GetAttributeAsLong(node, "serverid", 0);
                this.ServerOption = (ServerOption)XmlHelper.GetAttributeAsInt(node, "serveroption", 0);
                this.Culture = XmlHelper.GetAttribute(node, "culture", ""); 
                this.Checksum = XmlHelper.GetAttributeAsULong(node, "checksum", 0);
                this.HasAcl = XmlHelper.GetAttributeAsBool(node, "acl", false);


                // Flags is reset first so bits from an earlier read do not survive.
                this.Flags = DomainFlag.None;
                // A missing attribute yields the text "None", which the loop skips, leaving Flags
                // at None; text naming two flags splits into two tokens, each parsed by name and
                // ORed in.
                string[] flags = XmlHelper.GetAttribute(node, "flags", DomainFlag.None.ToString()).Split(StringUtil.COMMON_SPLIT_CHARS);
                foreach (string flag in flags)
                {
                    // A token that is not a flag name, such as an empty piece between two
                    // separators, is dropped by the empty catch instead of failing the whole read.
                    try
                    {
                        if (!flag.Equals(DomainFlag.None.ToString()))
                        {
                            this.Flags |= (DomainFlag)Enum.Parse(typeof(DomainFlag), flag);
                        }
                    }
                    catch (Exception) { }
                }

                return true;
			}
			return false;
		}

        public RemoteResult ToRemoteResult()
        {
            return DomainInfo.StatusToResult(this.Status);
        }

        /// <summary>
        /// Maps a domain status onto a reply code: Ok stays Ok, Initialized and Loading give
        /// DomainLoading, Unknown and Disabled give DomainNotFound, and every other status gives
        /// DomainError.
        /// </summary>
        public static RemoteResult StatusToResult(DomainStatus s)
        {
            if (s == DomainStatus.Ok)
            {
                return RemoteResult.Ok;
            }
            else if (s == DomainStatus.Initialized || s == DomainStatus.Loading)
            {
                return RemoteResult.DomainLoading;
            }
            else if (s == DomainStatus.Unknown || s == DomainStatus.Disabled)
            {
                return RemoteResult.DomainNotFound;
            }

            return RemoteResult.DomainError;
        }
		#endregion
	}
}
