using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Runtime.Serialization;

using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// A named counter with thread-safe operations.
    /// </summary>
    [Serializable]
    public class Counter : IXmlReadWrite, ISerializable, ICloneable
    {
        protected string name;
        protected long n;

        #region Construction

        /// <summary>
        /// Counter
        /// </summary>
        public Counter()
        {
            name = "";
        }

        /// <summary>
        /// Counter
        /// </summary>
        /// <param name="name">Name of counter.</param>
        /// <param name="initialValue">Initial value.</param>
        public Counter(string name, long initialValue)
        {
            this.name = name;
            this.n = initialValue;
        }
        #endregion

        #region ISerializable Implementation
        protected Counter(SerializationInfo info, StreamingContext context)
        {
            name = info.GetString("name");
            n = info.GetInt64("n");
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", name);
            info.AddValue("n", n);
        }
        #endregion

        #region IXmlReadWrite Implementation

        public Counter(XmlNode node)
        {
            
            if (!XmlRead(node))
                throw new System.Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// Counter name.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// The current counter value.
        /// </summary>
        public long Value
        {
            get { return Interlocked.Read(ref n); }
            set { Interlocked.Exchange(ref n, value); }
        }

        /// <summary>
        /// Increment the counter value.
        /// </summary>
        /// <returns>New incremented value.</returns>
        public long Increment()
        {
            return Interlocked.Increment(ref n);
        }

        /// <summary>
        /// Decrement the counter value.
        /// </summary>
        /// <returns>New decremented value.</returns>
        public long Decrement()
        {
            return Interlocked.Decrement(ref n);
        }


        /// <summary>
        /// XmlNode representation.
        /// </summary>
        public virtual string XmlNodeName
        {
            get { return "counter"; }
        }

        /// <summary>
        /// Write the counter to a new XmlNode.
        /// </summary>
        /// <param name="doc">Parent doc.</param>
        /// <param name="wt">Xml write type.</param>
        /// <returns>A new Xml node representation of this object.</returns>
        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement n = doc.CreateElement(this.XmlNodeName);
            XmlHelper.AppendAttribute(doc, n, "name", name);
            XmlHelper.AppendAttribute(doc, n, "value", Interlocked.Read(ref this.n).ToString());
            return n;
        }

        /// <summary>
        /// Read an XmlNode and populate this object.
        /// </summary>
        /// <param name="node">An Xml node.</param>
        /// <returns>True upon success.</returns>
        public virtual bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(this.XmlNodeName))
            {
                this.name = XmlHelper.GetAttribute(node, "name");
                Interlocked.Exchange(ref n, long.Parse(XmlHelper.GetAttribute(node, "value")));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clone the counter and all variables.
        /// </summary>
        /// <returns>A new cloned <see cref="Counter"/>.</returns>
        public object Clone()
        {
            return new Counter(this.name, Interlocked.Read(ref n));
        }
        #endregion
    }
}
