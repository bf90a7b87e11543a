/*
 * Builds and parses SyncML Alert commands. The static helpers pick an alert code and lay out the
 * items as one empty item, then the prompt text, then one item per choice. FromXml fills Data and
 * NoResp before the base reads CmdID and Items, and ToXml writes Data and NoResp ahead of the base
 * output.
 */
#region Using Directives

using System.Xml;
using Welronix.SyncML.Elements;

#endregion

namespace Welronix.SyncML.Commands
{
	public class Alert : SyncMLCommand
    {
        #region Public Properties

        /// <summary>
        /// Null means no NoResp element is written; an empty string still writes one.
        /// </summary>
        public string NoResp { get; set; }
        
        public SyncMLAlertCode Data { get; set; }

        #endregion
        
        #region Public Static Methods

        public static Alert Display(string text)
        {
            return CreateAlert(SyncMLAlertCode.Display, text, null);
        }

        public static Alert TextInput(string text)
        {
            return CreateAlert(SyncMLAlertCode.TextInput, text, null);
        }

        public static Alert ContinueOrAbort(string text)
        {
            return CreateAlert(SyncMLAlertCode.ContinueOrAbort, text, null);
        }

        public static Alert SingleChoice(string text, string[] choices)
        {
            return CreateAlert(SyncMLAlertCode.SingleChoice, text, choices);
        }

        public static Alert MultipleChoice(string text, string[] choices)
        {
            return CreateAlert(SyncMLAlertCode.MultipleChoice, text, choices);
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Items are built in a fixed order: SingleChoice("Pick", {"A","B"}) yields an empty item,
        /// "Pick", "A" and "B", four in all, while a null choices array adds nothing after the
        /// text.
        /// </summary>
        static Alert CreateAlert(SyncMLAlertCode alertCode, string text, string[] choices)
        {
            Alert alert = new Alert();
            alert.Data = alertCode;
            alert.Items.Add(new Item());
            Item item = new Item();
            item.Data = text;
            alert.Items.Add(item);
            if (choices != null)
                foreach (string str in choices)
                {
                    item = new Item();
                    item.Data = str;
                    alert.Items.Add(item);
                }
            return alert;
        }

        #endregion
        
        #region Constructors

        public Alert()	
		{
			// required for SyncML object reflection
		}
		
		#endregion

		#region Public Override Members

        public override string Name { get { return "Alert"; } }

        /// <summary>
        /// An empty Data element throws; an empty NoResp reads as "". The base pass then reads CmdID and Items from
        /// the same children.
        /// </summary>
        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    case SyncMLTag.Data:
                        // Non-numeric text makes Convert.ToInt32 throw a FormatException, and a
                        // number outside SyncMLAlertCode is rejected just below, so parsing never
                        // stores an undefined code.
                        int dataValue = System.Convert.ToInt32(node.FirstChild.Value);
                        if (!System.Enum.IsDefined(typeof(SyncMLAlertCode), dataValue))
                            throw new System.Exception(string.Format("SyncML alert code '{0}' not recognized", dataValue));
                        this.Data = (SyncMLAlertCode)dataValue;
                        break;
                    case SyncMLTag.NoResp:
                        this.NoResp = node.FirstChild == null ? string.Empty : node.FirstChild.Value;
                        break;
                }
            }
            return base.FromXml(xmlNode);
        }

        public override XmlNode ToXml(XmlNode xmlParent)
		{
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlAlert = AppendElement(xmlParent, xmlns, this.Name);
            // Data is always written, as the enum's integer value, even if it was never set.
            AppendElement(xmlAlert, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.Data), System.Convert.ToString((int)this.Data));
			if (NoResp != null)
				AppendElement(xmlAlert, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.NoResp), this.NoResp);
			// The base appends CmdID and Items after Data and NoResp inside the same Alert element
			// and returns that element.
			return base.ToXml(xmlAlert);
		}

        #endregion
	}
}
