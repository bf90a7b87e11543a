/*
 * Keeps a device's RAM, ROM, page size and free memory, and converts them to and from a memory XML
 * element that has ram, rom, page and free attributes. The XmlNode constructor runs XmlRead and
 * throws when the element name does not match. Clone copies all five fields, but XmlWrite leaves
 * out storageId, so a trip through XML returns storageId as 0. The object Equals passes the other
 * instance's sizes to the three-value overload, which does the comparison.
 */
using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote.Device
{
    /// <summary>
    /// Memory figures for a device. Equality looks only at the RAM, ROM and page sizes. Free memory
    /// and storageId are ignored.
    /// </summary>
    public class DeviceMemory : IXmlReadWrite, ICloneable
    {
        public const string XMLNODENAME = "memory";
        /// <summary>
        /// StorageId is never written to or read from XML. Only the constructors, the setter and
        /// Clone carry it.
        /// </summary>
        private int storageId;
        private long ramSize;
        private long romSize;
        private long pageSize;
        private long free;
        public DeviceMemory() {}
        /// <summary>
        /// The size arguments go in the order RAM, ROM, page, free. Clone passes its fields in this
        /// same order.
        /// </summary>
        public DeviceMemory(int storageId, long ramSize, long romsize, long pageSize, long free)
        {
            this.storageId = storageId;
            this.ramSize = ramSize;
            this.romSize = romsize;
            this.pageSize = pageSize;
            this.free = free;
        }
        /// <summary>
        /// All fields start at 0 here, so any attribute missing from the node is read as 0.
        /// </summary>
        public DeviceMemory(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }
        public int StorageId
        {
            get
            {
                return storageId;
            }
            set
            {
                storageId = value;
            }
        }
        public long RamSize
        {
            get
            {
                return ramSize;
            }
            set
            {
                ramSize = value;
            }
        }

        public long RomSize
        {
            get
            {
                return romSize;
            }
            set
            {
                romSize = value;
            }
        }

        public long PageSize
        {
            get
            {
                return pageSize;
            }
            set
            {
                pageSize = value;
            }
        }

        public long Free
        {
            get
            {
                return free;
            }
            set
            {
                free = value;
            }
        }

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return DeviceMemory.XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement root = doc.CreateElement(DeviceMemory.XMLNODENAME);
            // The long overload of AppendAttribute is used here. Missing attributes on read keep
            // the current field values, which are 0 for a fresh instance.
            XmlHelper.AppendAttribute(doc, root, "ram", this.ramSize);
            XmlHelper.AppendAttribute(doc, root, "rom", this.romSize);
            XmlHelper.AppendAttribute(doc, root, "page", this.pageSize);
            XmlHelper.AppendAttribute(doc, root, "free", this.free);
            return root;
        }

        public bool XmlRead(XmlNode node)
        {
            // The lowercase comparison accepts names such as Memory. For any other element the
            // fields are left untouched and false is returned.
            if (node.Name.ToLower().Equals(DeviceMemory.XMLNODENAME))
            {
                this.ramSize = XmlHelper.GetAttributeAsLong(node, "ram", this.ramSize);
                this.romSize = XmlHelper.GetAttributeAsLong(node, "rom", this.romSize);
                this.pageSize = XmlHelper.GetAttributeAsLong(node, "page", this.pageSize);
                this.free = XmlHelper.GetAttributeAsLong(node, "free", this.free);
                return true;
            }
            return false;
        }

        #endregion

        public override string ToString()
        {
            // For example, ram 512, rom 64, page 4096 and free 100 give "ram:512 rom:64 page:4096
            // free:100".
            return String.Format("ram:{0} rom:{1} page:{2} free:{3}", ramSize.ToString(), romSize.ToString(), pageSize.ToString(), free.ToString());
        }

        #region ICloneable Members

        public object Clone()
        {
            return new DeviceMemory(storageId, ramSize, romSize, pageSize, free);
        }

        public override bool Equals(object obj)
        {
            // A null or non-DeviceMemory argument is never equal.
            DeviceMemory h = obj as DeviceMemory;
            if (h == null)
                return false;

            // The other object's RamSize, RomSize and PageSize become the arguments of the
            // overload below.
            return Equals(h.RamSize, h.RomSize, h.PageSize);
        }

        /// <summary>
        /// Compares the raw values with this instance's own. For example, sizes (512, 64, 4096)
        /// match an object holding those three values, whatever its free memory is.
        /// </summary>
        public bool Equals(long ram, long rom, long page)
        {
            if (this.ramSize == ram && this.romSize == rom && this.pageSize == page)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal objects hash the same.
            return ramSize.GetHashCode() + romSize.GetHashCode() + pageSize.GetHashCode();
        }

        #endregion
    }
}
