/*
 * Holds one battery reading for a device (charge percentage, AC status, update time and storage
 * id) and converts it to and from a "battery" XML element. XmlWrite and XmlRead are a matched
 * pair: the update time travels as an attribute, while percentage and AC status travel as child
 * elements, with the status written as its integer value. The storage id never enters the XML.
 * Equals, GetHashCode and Update treat only the reading as data, and the storage id stays with the
 * record.
 */
using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote.Device
{
    public class DeviceBattery : ICloneable, IXmlReadWrite
    {
        public const string XMLNODENAME = "battery";
  
        /// <summary>
        /// Set only by the four-argument constructor or the property, so an instance built from XML
        /// keeps 0 here.
        /// </summary>
        private long storageId;
        private long updated;

        private int percent;
        private BatteryACStatus status;
   
        /// <summary>
        /// A fresh battery starts at 0 percent with an unknown AC state, and storageId and updated
        /// keep their default of 0.
        /// </summary>
        public DeviceBattery()
        {
            percent = 0;
            status = BatteryACStatus.unknown;
        }


        public DeviceBattery(long storageId, int percent, BatteryACStatus status, long updated)
        {
            this.storageId = storageId;
            this.percent = percent;
            this.status = status;
            this.updated = updated;
        }

        /// <summary>
        /// Throws when the node is not named "battery", so a successfully built instance holds the
        /// values XmlRead just took from the node.
        /// </summary>
        public DeviceBattery(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        public long StorageId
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

        /// <summary>
        /// Seconds since 1.1.1970- 
        /// </summary>
        public long Updated
        {
            get
            {
                return updated;
            }
            set
            {
                updated = value;
            }
        }

        /// <summary>
        /// 0-100
        /// </summary>
        public int Percent
        {
            get 
            { 
                return percent; 
            }
            set
            {
                percent = value;
            }
        }

        public BatteryACStatus Status
        {
            set
            {
                status = value;
            }
            get
            {
                return status;
            }
        }
       
        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return DeviceBattery.XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement root = doc.CreateElement(DeviceBattery.XMLNODENAME);
            XmlHelper.AppendAttribute(doc, root, "updated", this.updated.ToString());
            XmlHelper.AppendElementInnerText(doc, root, "percentage", this.percent.ToString());
            // The enum is written as its number, so a status with value 2 becomes acstatus text
            // "2", and XmlRead casts that number back.
            XmlHelper.AppendElementInnerText(doc, root, "acstatus", ((int)this.status).ToString());
            return root;
        }

        public bool XmlRead(XmlNode node)
        {
            // The element name is lower-cased before comparing, so "Battery" or "BATTERY" is
            // accepted as well.
            if (node.Name.ToLower().Equals(DeviceBattery.XMLNODENAME))
            {
                // The current value is passed as the fallback here, unlike percentage, which falls
                // back to 0.
                this.updated = XmlHelper.GetAttributeAsLong(node, "updated", this.updated);
                this.percent = XmlHelper.GetElementInnerTextAsInt(node, "percentage", 0);
                // The integer is cast straight to BatteryACStatus with no check, so any number
                // read becomes a status value, defined member or not.
                this.status = (BatteryACStatus)XmlHelper.GetElementInnerTextAsInt(node, "acstatus");
                return true;
            }
            return false;
        }

        #endregion

        #region ICloneable Members

        public override bool Equals(object obj)
        {
            // If obj is not a DeviceBattery, bat is null and the batteries are not equal.
            DeviceBattery bat = obj as DeviceBattery;
            // Storage id and update time are not compared, so two readings taken at different
            // times with the same percentage and status are equal.
            if (bat != null && this.percent == bat.percent && this.status == bat.status)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals, so equal batteries hash alike.
            return percent.GetHashCode() + status.GetHashCode();
        }

        /// <summary>
        /// Copies the reading but keeps this instance's storage id, so an existing record can take
        /// a newer reading in place; a null obj throws NullReferenceException.
        /// </summary>
        public void Update(DeviceBattery obj)
        {
            this.updated = obj.updated;
            this.status = obj.status;
            this.percent = obj.percent;
        }

        /// <summary>
        /// All four fields are value types, so the copy shares nothing with this instance.
        /// </summary>
        public object Clone()
        {
            return new DeviceBattery(this.storageId, percent, status, updated);
        }


        #endregion
    }
   
}
