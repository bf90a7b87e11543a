/*
 * Base for SyncML commands. It owns CmdID and the Items list, funnels every AppendItem overload
 * into one private method that picks the item's Meta Format from the value's type, reads and
 * writes CmdID and items inside the element a subclass supplies, and turns its StatusCode into a
 * Status reply. Subclasses parse their own children first and then call base.FromXml.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.SyncML.Elements;

#endregion

namespace Welronix.SyncML.Commands
{
    public abstract class SyncMLCommand : SyncMLObject, ISyncMLStatus
	{
        #region Public Properties

        public int CmdID { get; set; }

        public List<Item> Items { get; set; }

        #endregion

		#region Constructors

		protected SyncMLCommand()
		{
			// required for SyncML object reflection
            this.Items = new List<Item>();
		}

        #endregion

        #region Public Methods

        public virtual void AppendItem(string locURI) 
		{
			this.AppendItem(locURI, (string)null, null);
		}

		public virtual void AppendItem(string locURI, int data) 
		{
			// For example 5 becomes Data "5" with Format "int", and the bool overload turns true
			// into "true" with Format "bool".
			this.AppendItem(locURI, Convert.ToString(data), typeof(int));
		}
		
		public virtual void AppendItem(string locURI, bool data) 
		{
			this.AppendItem(locURI, Convert.ToString(data).ToLower(), typeof(bool));
		}

		public virtual void AppendItem(string locURI, string data)
        {
			this.AppendItem(locURI, data, false);
		}

		public virtual void AppendItem(string locURI, string data, bool includeMetaFormat)
        {
			// Only with includeMetaFormat true does the item get Format "chr"; otherwise the type
			// stays null and no Meta is added.
			Type t = null;
			if (includeMetaFormat)
				t = typeof(string);
			this.AppendItem(locURI, data, t);
		}

		public virtual void AppendItem(string locURI, byte[] data)
        {
			// Convert.ToBase64String throws on a null array; the bytes 1, 2, 3 become "AQID" with
			// Format "b64".
			this.AppendItem(locURI, Convert.ToBase64String(data), typeof(byte[]));
		}

		void AppendItem(string locURI, string data, Type type)
        {
			Item item = new Item();
			item.Target = new Target(locURI);
			// With null data the item gets only a Target and no Meta, whatever type is passed; a
			// type other than int, bool, string or byte[] leaves the format null, so Data is set
			// without Meta.
			if (data != null)
            {
				if (type != null)
                {
					string format = null;
					if (type == typeof(int))
						format = "int";
					else if (type == typeof(bool))
						format = "bool";
					else if (type == typeof(string))
						format = "chr";
					else if (type == typeof(byte[]))
						format = "b64";

					if (!string.IsNullOrEmpty(format))
                    {
						item.Meta = new Meta();
						item.Meta.Format = format;
					}
				}
				item.Data = data;
			}
			this.Items.Add(item);
		}

        #endregion
		
        #region Public Override Members

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            // Each Item child is added to the existing list, so reading into an object that
            // already has items keeps the old ones; a repeated CmdID overwrites, and an empty
            // CmdID element throws.
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    // update common properties
                    case SyncMLTag.CmdID: this.CmdID = Convert.ToInt32(node.FirstChild.Value); break;
                    case SyncMLTag.Item: this.Items.Add((Item)new Item().FromXml(node)); break;
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
		{
			string xmlns = SyncMLMapper.NameSpace;

            // add common elements to given XML parent
            AppendElement(xmlParent, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.CmdID), Convert.ToString(this.CmdID));
            foreach (Item item in this.Items)
				item.ToXml(xmlParent); // note: *not* xmlSyncML node

			return xmlParent;
		}

        #endregion

        #region ISyncMLCommand Members

        StatusCode statusCode = StatusCode.OK;
        public StatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        public Status RequestStatusObject(int msgRef, int cmdId)
        {
            // cmdId becomes the new Status's own id, while this command's CmdID becomes its CmdRef
            // and Name its Cmd.
            return new Status(msgRef, cmdId, CmdID, Name, statusCode);
        }
        #endregion
    }

    public class SyncMLCommandSet : List<SyncMLCommand>
    {
    }
}
