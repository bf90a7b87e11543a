/*
 * Represents a support case tied to a device and an owner user, built on DirectoryNode. The
 * sessions logged against the case sit in one list, and every method that reads or changes it
 * locks that list. The static New factories give a case a GUID node id and a creation file time,
 * and ValidateForStorage states which fields must be filled before saving. XmlWrite adds case
 * attributes to the base node and, except for the user write type, one child element per session,
 * which XmlRead turns back into sessions. Clone copies the base through CloneBase and clones each
 * session, so the copy shares no session objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;
using Welronix.Remote;

namespace Welronix.Remote.Support
{
	/// <summary>
	/// Support case.
	/// </summary>
	[Welronix(WelronixAttributeFlag.Search)]
	public class SupportCase : DirectoryNode
	{
		public static readonly string XMLNODENAME = "supportcase";

		private CaseStatus caseStatus = CaseStatus.none;
		private string description = String.Empty;
		private string deviceId = String.Empty;
		private bool resolved;
		private List<SupportSession> supportSessions = new List<SupportSession>();
		private string ownerUserId = String.Empty;
		private string ownerUserName = String.Empty;
		private string ownerUserRealName = String.Empty;
		
		// for activator only
		private SupportCase() : base()
		{
		}

		public SupportCase(string nodeId)
		{
			NodeId = nodeId;
		}

		public SupportCase(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

		/// <summary>
		/// The node id comes from a new GUID, and Created is the local DateTime.Now as a Windows
		/// file time.
		/// </summary>
		public static SupportCase New()
		{
			string nodeid = StringUtil.GuidToString(System.Guid.NewGuid());
			
			return new SupportCase(nodeid) { Created = DateTime.Now.ToFileTime() };
		}

		/// <summary>
		/// Acts as a factory that ignores this instance and returns a new case. Status stays none
		/// here, so ValidateForStorage fails until CaseStatus, DeviceId and OwnerUserId are set.
		/// </summary>
		public override object New(string domain, string name)
		{
			SupportCase caze = SupportCase.New();
			caze.Name = name;
			caze.domain = domain;

			return caze;
		}

		/// <summary>
		/// Only the owner id is taken; both owner name fields start empty.
		/// </summary>
		public static SupportCase New(string domain, string name, string deviceId, string ownerUserId, CaseStatus status)
		{
			SupportCase caze = SupportCase.New();
			caze.caseStatus = status;
			caze.name = name;
			caze.domain = domain;
			caze.deviceId = deviceId;
            caze.ownerUserId = ownerUserId;
			caze.ownerUserName = "";
			caze.ownerUserRealName = "";

			return caze;
		}

		public override EntityType EntityType
		{
			get
			{
				return EntityType.SupportCase;
			}
		}	

		public override string ToString()
		{
			return String.Format("{0}[{1}]_{2}_{3}", name, id, CaseNumber, caseStatus.ToString());
		}

		/// <summary>
		/// Checks id, name, device id, status and owner id in that order and returns false at the
		/// first that is empty, or when status is none. Description, Resolved, owner names and
		/// sessions are not checked.
		/// </summary>
		public bool ValidateForStorage()
		{
			if (!id.HasContent())
				return false;
			if (!name.HasContent())
				return false;
			if (!deviceId.HasContent())
				return false;
			if (caseStatus == CaseStatus.none)
				return false;
			if (!ownerUserId.HasContent())
				return false;
			return true;
		}

		#region properties

		[Welronix(WelronixAttributeFlag.Search)]
		public CaseStatus CaseStatus
		{
    		get
			{
				return this.caseStatus;
			}
			set
			{
				this.caseStatus = value;
			}
		}
        
		public bool Resolved
		{
			get
			{
				return this.resolved;
			}
			set
			{
				this.resolved = value;
			}
		}

		/// <summary>
		/// Built from StorageId on each read, so StorageId 42 gives "CASE42"; it is neither stored
		/// nor read from XML.
		/// </summary>
		[Welronix(WelronixAttributeFlag.Search)]
		public string CaseNumber
		{
			get
			{
				return String.Format("CASE{0}", StorageId);
			}
		}
        
		public string DeviceId
		{
    		get
			{
				return this.deviceId;
			}
			set
			{
				this.deviceId = value;
			}
		}

		public string Description
		{
    		get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public string OwnerUserId
		{
    		get
			{
				return this.ownerUserId;
			}
			set
			{
				this.ownerUserId = value;
			}
		}

		public string OwnerUserName
		{
			get
			{
				return ownerUserName;
			}
			set
			{
				this.ownerUserName = value;
			}
		}

		public string OwnerUserRealName
		{
			get
			{
				return ownerUserRealName;
			}
			set
			{
				this.ownerUserRealName = value;
			}
		}
        
		/// <summary>
		/// Picks the non-empty notes of the session with the greatest SessionStart. For sessions
		/// with (start 100, "a"), (200, ""), (150, "b") the result is "b". A start of 0 never wins
		/// because the comparison is strictly greater, and equal starts keep the first in list
		/// order. With no match the result is empty.
		/// </summary>
		public string LastNotes
		{
    		get
			{
				string notes = String.Empty;
				lock (supportSessions)
				{
					long lastSessionStart = 0;
					foreach (SupportSession supportSession in supportSessions)
					{
						if (supportSession.Notes != null)
						{
							if (!supportSession.Notes.Equals(String.Empty))
							{
								if (supportSession.SessionStart > lastSessionStart)
								{
									notes = supportSession.Notes;
									lastSessionStart = supportSession.SessionStart;
								}
							}
						}
					}
				}
				return notes;
			}
		}
        #endregion

		#region supportSession
		public void AddSupportSession(SupportSession supportSession)
		{
			lock (supportSessions)
			{
				supportSessions.Add(supportSession);
			}
		}

        /// <summary>
        /// Linear scan that returns the first session with a matching StorageId, or null when none
        /// matches.
        /// </summary>
        public SupportSession GetSupportSession(long sessionStorageId)
        {
            SupportSession sup = null;
            lock (supportSessions)
            {
                foreach (SupportSession s in supportSessions)
                {
                    if (s.StorageId == sessionStorageId)
                    {
                        sup = s;
                        break;
                    }
                }
            }
            return sup;
        }

		public SupportSession[] SupportSessions
		{
			get
			{
				// Yields null, not an empty array, when there are no sessions. The array is new
				// but holds the same session objects.
				SupportSession[] sessions = null;

				// get support session snapshot
				lock (supportSessions)
				{
					if (supportSessions.Count > 0)
					{
						sessions = supportSessions.ToArray();
					}
				}

				return sessions; 
			}
			set
			{
				// Replaces the whole list under the lock, and a null value leaves it empty.
				lock (supportSessions)
				{
					supportSessions.Clear();
                    if (value != null)
                    {
                        supportSessions.AddRange(value);
                    }
				}
			}
		}
		#endregion
        #region IXmlReadWrite Members
		public override string XmlNodeName
		{
			get
			{
				return XMLNODENAME;
			}
		}

		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = base.XmlWrite(doc, wt);

			// att
			XmlHelper.AppendAttribute(doc, node, "storageid", this.StorageId.ToString());
			XmlHelper.AppendAttribute(doc, node, "deviceid", deviceId);
			XmlHelper.AppendAttribute(doc, node, "description", this.description);
			XmlHelper.AppendAttribute(doc, node, "casestatus", caseStatus.ToString());
			XmlHelper.AppendAttribute(doc, node, "owneruserid", ownerUserId);
			XmlHelper.AppendAttribute(doc, node, "ownerusername", ownerUserName);
			XmlHelper.AppendAttribute(doc, node, "owneruserrealname", ownerUserRealName);
			XmlHelper.AppendAttribute(doc, node, "resolved", resolved.ToString());
			
			// sessions
			if (wt != XmlWriteType.user)
			{
				lock (supportSessions)
				{
					foreach (SupportSession supportSession in supportSessions)
					{
						XmlNode sessionNode = supportSession.XmlWrite(doc, wt);
						node.AppendChild(sessionNode);
					}
				}
			}
		    return node;
		}

		public override bool XmlRead(XmlNode node)
		{
			if (base.XmlRead(node))
			{
				// att
				this.StorageId = Int64.Parse(XmlHelper.GetAttribute(node, "storageid"));
				this.deviceId = XmlHelper.GetAttribute(node, "deviceid");
				this.description = XmlHelper.GetAttribute(node, "description");
                // A missing casestatus gives none, so such a case fails ValidateForStorage, and a
                // missing resolved keeps the current value.
                this.caseStatus = (CaseStatus)Enum.Parse(typeof(CaseStatus), XmlHelper.GetAttribute(node, "casestatus", "none"));
				this.ownerUserId = XmlHelper.GetAttribute(node, "owneruserid");
				this.ownerUserName = XmlHelper.GetAttribute(node, "ownerusername");
				this.ownerUserRealName = XmlHelper.GetAttribute(node, "owneruserrealname");
				this.resolved = Boolean.Parse(XmlHelper.GetAttribute(node, "resolved", resolved.ToString()));

				// Sessions are replaced rather than appended. Only direct children named
				// supportsession are read, and one that SupportSession cannot read makes its
				// constructor throw.
				this.supportSessions.Clear();
				XmlNodeList sessionNodes = node.SelectNodes(SupportSession.XMLNODENAME);
				if (sessionNodes != null && sessionNodes.Count > 0)
				{
					foreach (XmlNode sessionNode in sessionNodes)
					{
						lock (supportSessions)
						{
							supportSessions.Add(new SupportSession(sessionNode));
						}
					}
				}
				return true;
			}

			return false;
		}

		public override object Clone()
		{
			// The instance from the private constructor is passed to CloneBase for the inherited
			// fields, and domain is also copied here.
			SupportCase clone = (SupportCase)base.CloneBase(new SupportCase());
			clone.description = description;
			clone.deviceId = deviceId;
			clone.domain = domain;
			clone.caseStatus = caseStatus;
			clone.ownerUserId = ownerUserId;
			clone.ownerUserName = ownerUserName;
			clone.ownerUserRealName = ownerUserRealName;
			clone.resolved = resolved;

			// clone sessions
			lock (supportSessions)
			{
				if (supportSessions.Count > 0)
				{
					foreach (SupportSession session in supportSessions)
					{
						clone.AddSupportSession((SupportSession)session.Clone());
					}
				}
			}

			return clone;
		}

		#endregion
	}
}
