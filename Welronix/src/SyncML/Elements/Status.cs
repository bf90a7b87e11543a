/*
 * Models the SyncML Status element that reports the outcome of a command or header. FromXml fills
 * whichever known children it finds, checking Data against StatusCode; ToXml always writes MsgRef,
 * CmdID, CmdRef and Data and adds Cmd, Chal, SourceRef and TargetRef only when set.
 */
#region Using Directives

using System;
using System.Xml;

#endregion

namespace Welronix.SyncML.Elements
{
    public class Status : SyncMLObject
    {
        #region Public Properties

        public int MsgRef { get; set; }
        public int CmdID { get; set; }
        /// <summary>
        /// The CmdID of the command this status answers; CmdID holds the status's own id.
        /// </summary>
        public int CmdRef { get; set; }
        public string Cmd { get; set; }
        public Chal Chal { get; set; }
        public StatusCode Data { get; set; }
        public string SourceRef { get; set; }
        public string TargetRef { get; set; }

        #endregion

        #region Constructors

        public Status()
        {
            // required for SyncML object reflection
        }

        /// <summary>
        /// For example Status(1, 4, 2, "Get", StatusCode.OK) answers command 2 of message 1 with a
        /// status whose own id is 4.
        /// </summary>
        public Status(int msgRef, int cmdId, int cmdRef, string cmd, StatusCode status)
            : this()
        {
            this.MsgRef = msgRef;
            this.CmdID = cmdId;
            this.CmdRef = cmdRef;
            this.Cmd = cmd;
            this.Data = status;
        }

        #endregion

        #region Public Override Members

        public override string Name { get { return "Status"; } }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    case SyncMLTag.MsgRef:
                        // Each numeric child needs text: an empty element has no FirstChild and
                        // throws, and non-numeric text makes Convert.ToInt32 throw a
                        // FormatException.
                        this.MsgRef = Convert.ToInt32(node.FirstChild.Value);
                        break;
                    case SyncMLTag.CmdID:
                        this.CmdID = Convert.ToInt32(node.FirstChild.Value);
                        break;
                    case SyncMLTag.CmdRef:
                        this.CmdRef = Convert.ToInt32(node.FirstChild.Value);
                        break;
                    case SyncMLTag.Cmd:
                        this.Cmd = node.FirstChild.Value;
                        break;
                    case SyncMLTag.Data:
                        // Values outside StatusCode are rejected, so parsing never stores an
                        // undefined code.
                        int dataValue = Convert.ToInt32(node.FirstChild.Value);
                        if (!System.Enum.IsDefined(typeof(StatusCode), dataValue))
                            throw new System.Exception(string.Format("SyncML status '{0}' not recognized", dataValue));
                        this.Data = (StatusCode)dataValue;
                        break;
                    case SyncMLTag.Chal:
                        // The challenge is parsed by Chal itself from this node.
                        this.Chal = (Chal)new Chal().FromXml(node);
                        break;
                    case SyncMLTag.SourceRef:
                        // As with every field here, a repeated element overwrites the value read
                        // earlier.
                        this.SourceRef = node.FirstChild.Value;
                        break;
                    case SyncMLTag.TargetRef:
                        this.TargetRef = node.FirstChild.Value;
                        break;
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            string xmlns = SyncMLMapper.NameSpace;
            XmlNode xmlSync = AppendElement(xmlParent, xmlns, this.Name);
            // MsgRef, CmdID and CmdRef are written even when zero, in this fixed order.
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.MsgRef), Convert.ToString(this.MsgRef));
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.CmdID), Convert.ToString(this.CmdID));
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.CmdRef), Convert.ToString(this.CmdRef));
            if (this.Cmd != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.Cmd), this.Cmd);
            // Data goes out as the enum's integer value.
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.Data), Convert.ToString((int)this.Data));
            if (this.Chal != null)
                this.Chal.ToXml(xmlSync);
            if (this.SourceRef != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.SourceRef), this.SourceRef);
            if (this.TargetRef != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.TargetRef), this.TargetRef);
            return xmlSync;
        }

        #endregion
    }
}
