/*
 * Models the SyncML header. FromXml reads the header of an incoming message; PrepareResponseHeader
 * derives the reply's header by copying the session fields and swapping source and target;
 * RequestStatusObject builds the Status that answers the header itself, using the StatusCode held
 * here.
 */
#region Using Directives

using System;
using System.Xml;
using Welronix.SyncML.Commands;

#endregion

namespace Welronix.SyncML.Elements
{
    public class SyncHdr : SyncMLObject, ISyncMLStatus
    {
        #region Public Properties

        public string VerDTD { get; set; }

        public string VerProto { get; set; }

        public string SessionID { get; set; }

        public int MsgID { get; set; }
        public Target Target { get; set; }

        public Source Source { get; set; }

        public Cred Cred { get; set; }

        public string RespURI { get; set; }

        #endregion

        #region Public Methods

        public SyncHdr PrepareResponseHeader()
        {
            // Passes no digest, so the reply header never carries Cred.
            return PrepareResponseHeader(null);
        }
        /// <summary>
        /// Needs Source and Target on this header, and Cred.Meta when both Cred and a digest are
        /// present; a missing one throws a NullReferenceException.
        /// </summary>
        public SyncHdr PrepareResponseHeader(byte[] md5Digest)
        {
            SyncHdr hdr = new SyncHdr();
            // Versions, session id, message id and RespURI are copied unchanged from the request.
            hdr.VerDTD = this.VerDTD;
            hdr.VerProto = this.VerProto;
            hdr.SessionID = this.SessionID;
            hdr.MsgID = this.MsgID;
            hdr.RespURI = this.RespURI;

            if (this.Cred != null && md5Digest != null)
            {
                hdr.Cred = new Cred();
                // The digest bytes go out as Base64, while Format and Type are copied from the
                // request's own Cred.Meta.
                hdr.Cred.Data = Convert.ToBase64String(md5Digest);
                hdr.Cred.Meta = new Meta();
                hdr.Cred.Meta.Format = this.Cred.Meta.Format;
                hdr.Cred.Meta.Type = this.Cred.Meta.Type;
            }

            // Source and target swap: the reply's target is the request's source, and its source
            // keeps the request's target URI but takes SyncMLServer.Name as its name.
            hdr.Target = new Target();
            hdr.Target.LocURI = this.Source.LocURI;
            hdr.Target.LocName = this.Source.LocName;

            hdr.Source = new Source();
            hdr.Source.LocURI = this.Target.LocURI;
            hdr.Source.LocName = SyncMLServer.Name;

            return hdr;
        }

        #endregion

        #region Public Override Members

        public override string Name { get { return "SyncHdr"; } }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    // String fields need text, since an empty element has no FirstChild and
                    // throws; a repeated child overwrites the earlier value.
                    case SyncMLTag.VerDTD: this.VerDTD = node.FirstChild.Value; break;
                    case SyncMLTag.VerProto: this.VerProto = node.FirstChild.Value; break;
                    case SyncMLTag.SessionID: this.SessionID = node.FirstChild.Value; break;
                    case SyncMLTag.MsgID:
                        this.MsgID = Convert.ToInt32(node.FirstChild.Value);
                        break;
                    case SyncMLTag.Target: this.Target = (Target)new Target().FromXml(node); break;
                    case SyncMLTag.Source: this.Source = (Source)new Source().FromXml(node); break;
                    case SyncMLTag.Cred: this.Cred = (Cred)new Cred().FromXml(node); break;
                    case SyncMLTag.RespURI: this.RespURI = node.FirstChild.Value; break;

                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            string xmlns = SyncMLMapper.NameSpace;
            XmlNode xmlSync = AppendElement(xmlParent, xmlns, this.Name);
            if (VerDTD != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.VerDTD), this.VerDTD);
            if (VerProto != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.VerProto), this.VerProto);
            // SessionID and MsgID are always written, right after the versions; the other fields
            // only when non-null.
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.SessionID), this.SessionID);
            AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.MsgID), Convert.ToString(MsgID));
            if (Target != null)
                Target.ToXml(xmlSync);
            if (Source != null)
                Source.ToXml(xmlSync);
            if (Cred != null)
                Cred.ToXml(xmlSync);
            if (RespURI != null)
                AppendElement(xmlSync, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.RespURI), this.RespURI);
            return xmlSync;
        }

        #endregion

        public Status RequestStatusObject(int msgRef, int cmdId)
        {
            // The Status gets CmdRef 0 and Cmd "SyncHdr", plus SourceRef and TargetRef from the
            // header's own Source and Target URIs when those are set.
            Status status = new Status(msgRef, cmdId, 0, Name, statusCode);
            if (Source != null)
                status.SourceRef = Source.LocURI;
            if (Target != null)
                status.TargetRef = Target.LocURI;
            return status;
        }

        #region ISyncMLCommand Members

        /// <summary>
        /// Starts at OK; set StatusCode before RequestStatusObject to report a different result.
        /// </summary>
        StatusCode statusCode = StatusCode.OK;
        public StatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }
        #endregion
  }
}
