/*
 * Holds one application record (id, profile, publisher, origin, executable, creation time) and
 * keys it by a CRC32 of its identity fields. The full constructor, the Origin and Publisher
 * setters and XmlRead each recompute the stored checksum after setting those fields. Equals and
 * GetHashCode read only that checksum, so two records with the same identity fields compare equal
 * whatever their creation time. XmlWrite and XmlRead move the fields through XML attributes, and
 * Clone rebuilds an instance through the full constructor so its checksum is computed afresh.
 */
using System;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;
using Welronix.Checksum;

namespace Welronix.Remote.Device
{
    public class ApplicationMaster
    {
        /// <summary>
        /// Element name for XML; XmlRead lowercases both sides before comparing, so the uppercase
        /// letter here does not stop a match.
        /// </summary>
        public static string XMLNODENAME = "applicationMaster";

        private int id;
        private long created;
        private string origin;
        private string profileId;
        private string publisher;
        private string executable;
        private uint checksum;

        /// <summary>
        /// Leaves every field at its default, so id is 0, checksum is 0 and IsValid returns false
        /// until XmlRead fills the fields.
        /// </summary>
        public ApplicationMaster() { }

        public ApplicationMaster(int storageId, string origin, string profileId, string publisher, string executable, long created)
        {
            this.id = storageId;
            this.origin = origin;
            this.profileId = profileId;
            this.publisher = publisher;
            this.executable = executable;
            this.created = created;
            checksum = GetChecksum();
        }

        /// <summary>
        /// Throws when the node is not an applicationMaster element, because XmlRead then returns
        /// false without setting any field.
        /// </summary>
        public ApplicationMaster(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// Origin and created are not checked, so a record with an empty origin is still valid; id
        /// must be strictly positive.
        /// </summary>
        public bool IsValid()
        {
            return (id > 0 && StringUtil.HasContent(executable) && StringUtil.HasContent(publisher) && StringUtil.HasContent(profileId));     
        }

        /// <summary>
        /// Recomputed by the parameterised constructor, the Origin and Publisher setters and
        /// XmlRead.
        /// </summary>
        public uint Checksum { get { return checksum; } }
        public override int GetHashCode()
        {
            return checksum.GetHashCode();
        }
        /// <summary>
        /// Equality is by checksum only, which is case-insensitive, and GetHashCode derives
        /// from the same checksum.
        /// </summary>
        public override bool Equals(object obj)
        {
            ApplicationMaster m = obj as ApplicationMaster;
            return m != null && m.Checksum == this.Checksum;
        }

        /// <summary>
        /// Created is not an input to the checksum, so setting it changes neither equality nor the
        /// hash code.
        /// </summary>
        public long Created { get { return created; } set { created = value; } }
        public string Origin { get { return origin; } set { origin = value; checksum = GetChecksum(); } }

        public string ProfileId { get { return profileId; } }

        public string Publisher { get { return publisher; } set { publisher = value; checksum = GetChecksum(); } }

        public string Executable { get { return executable; } }

        public int Id { get { return id; } }

        #region IXmlReadWrite
        public System.Xml.XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ret = doc.CreateElement(XMLNODENAME);

            XmlHelper.AppendAttribute(doc, ret, "publisher", this.publisher);
            XmlHelper.AppendAttribute(doc, ret, "pid", StringUtil.NotNull(this.profileId));
            XmlHelper.AppendAttribute(doc, ret, "executable", StringUtil.NotNull(this.executable));
            XmlHelper.AppendAttribute(doc, ret, "origin", StringUtil.NotNull(this.origin));
            XmlHelper.AppendAttribute(doc, ret, "id", id.ToString());
            // Statistics output leaves out the creation time, so reading that XML back gives
            // created 0.
            if (wt != XmlWriteType.Statistics)
            {
                XmlHelper.AppendAttribute(doc, ret, "created", this.created.ToString());
            }

            return ret;
        }

        public string XmlNodeName { get { return XMLNODENAME; } }
        public bool XmlRead(XmlNode node)
        {
            // Both sides are lowercased; comparing against the constant as written would never
            // match a lowercased name.
            if (node.Name.ToLower().Equals(XMLNODENAME.ToLower()))
            {
                this.publisher = XmlHelper.GetAttribute(node, "publisher", "");
                this.profileId = XmlHelper.GetAttribute(node, "pid", "");
                this.executable = XmlHelper.GetAttribute(node, "executable", "");
                this.origin = XmlHelper.GetAttribute(node, "origin", "");
                this.created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                // The parsed id is stored in the id field, which also feeds into the checksum
                // computed next.
                this.id = XmlHelper.GetAttributeAsInt(node, "id", 0);

                // Computed last, after every identity field has been read, so the key reflects the
                // values just parsed.
                checksum = GetChecksum();

                return true;
            }
            // On a different element name nothing is assigned, and the XmlNode constructor turns
            // this false into an exception.
            return false;
        }

        public override string ToString()
        {
            return String.Format("{0}[3]_{1}({2},{4},{5})", publisher, origin, executable, profileId, origin, id);
        }

        private uint GetChecksum()
        {
            return CalculateChecksum(id, profileId, publisher, origin, executable);
        }

        /// <summary>
        /// Fields are lowercased and joined with '#' before hashing, so letter case never changes
        /// the key; for example id 5, profile "P1", publisher "Acme", origin "Store", executable
        /// "App.exe" hashes the UTF-8 bytes of "5#p1#acme#store#app.exe".
        /// </summary>
        public static uint CalculateChecksum(int id, string profileId, string publisher, string origin, string executable)
        {
            return Crc32.GetStringCRC32(String.Format("{0}#{1}#{2}#{3}#{4}", 
                id.ToString(), StringUtil.NotNull(profileId).ToLower(), StringUtil.NotNull(publisher).ToLower(), StringUtil.NotNull(origin).ToLower(), StringUtil.NotNull(executable).ToLower()) , System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Goes through the full constructor, so the clone's checksum is recomputed from the copied
        /// fields and the clone equals the original.
        /// </summary>
        public object Clone()
        {
            return new ApplicationMaster(id, origin, profileId, publisher, executable, created);
        }
        #endregion
    }
}
