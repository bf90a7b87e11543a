/*
 * Maps a Windows Store seat between a JSON object, read with Newtonsoft.Json, and a "wsbseat" XML
 * element whose attributes hold the user, date and state and whose first child holds the product
 * key. WsbSeatDetailsResultSet gathers a page of seats from a JSON "seats" array with a
 * continuation token, and Merge joins later pages onto it.
 */
using Newtonsoft.Json.Linq;
using Welronix.Xml;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welronix.Remote.Microsoft.Store {
    public class WsbSeatDetails : IXmlReadWrite {
        protected internal const string XMLNODENAME = "wsbseat";

        public WsbProductKey ProductKey { get; private set; }
        public string AssignedTo { get; private set; }
        public DateTime DateAssigned { get; private set; }
        public WsbSeatState State { get; private set; }
                
        /// <summary>
        /// The empty product key is created here so that XmlRead can fill it in place from the
        /// element's first child.
        /// </summary>
        internal WsbSeatDetails() {
            this.ProductKey = new WsbProductKey();
        }
        internal WsbSeatDetails(string json) : this(JObject.Parse(json)) { }
        /// <summary>
        /// Missing fields leave defaults: AssignedTo becomes "", DateAssigned stays
        /// DateTime.MinValue, and any state other than "active" or "revoked" leaves State at the
        /// enum's default value.
        /// </summary>
        internal WsbSeatDetails(JObject jsonObject) : this() {
            JToken token = jsonObject["productKey"];
            if (token != null && token is JObject) {
                this.ProductKey = new WsbProductKey((JObject)token);
            }
            this.AssignedTo = (string)jsonObject["assignedTo"] ?? "";
            string state = (string)jsonObject["state"] ?? "";
            switch (state) {
                case "active": State = WsbSeatState.Active; break;
                case "revoked": State = WsbSeatState.Revoked; break;
            }
           token = jsonObject["dateAssigned"];
            if (token != null) {
                this.DateAssigned = (DateTime)token;
            }
        }

        public String XmlNodeName { get { return XMLNODENAME; } }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
            XmlElement wsbSeatNode = doc.CreateElement(XMLNODENAME);
            wsbSeatNode.SetAttribute("assignedTo", AssignedTo);
            // The date travels as a tick count, and XmlRead rebuilds it with new DateTime(ticks),
            // so "0" reads back as DateTime.MinValue.
            wsbSeatNode.SetAttribute("dateAssigned", Convert.ToString(DateAssigned.Ticks));
            // The enum name is written so that Enum.Parse in XmlRead can turn it back into the
            // same member.
            wsbSeatNode.SetAttribute("state", this.State.ToString());
            wsbSeatNode.AppendChild(ProductKey.XmlWrite(doc, wt));
            return wsbSeatNode;
        }

        public bool XmlRead(XmlNode node) {
            // Any other element name returns false and changes nothing, and the handler's list
            // readers skip such nodes.
            if (node.Name.Equals(XMLNODENAME)) {
                AssignedTo = node.Attributes["assignedTo"].Value;
                DateAssigned = new DateTime(Convert.ToInt64(node.Attributes["dateAssigned"].Value));
                State = (WsbSeatState)Enum.Parse(typeof(WsbSeatState), node.Attributes["state"].Value);
                ProductKey.XmlRead(node.FirstChild);
                return true;
            }
            return false;
        }
    }

    public class WsbSeatDetailsResultSet {
        public string ContinuationToken { get; private set; }
        public List<WsbSeatDetails> Seats { get; private set; }

        internal WsbSeatDetailsResultSet() {
            Seats = new List<WsbSeatDetails>();
            ContinuationToken = null;
        }
        public WsbSeatDetailsResultSet(string json) : this(JObject.Parse(json)) { }
        public WsbSeatDetailsResultSet(JObject jsonObject) : this() {
            JToken token = jsonObject["seats"];
            if (token != null && token is JArray) {
                JArray ja = (JArray)token;
                List<WsbSeatDetails> seats = new List<WsbSeatDetails>();
                foreach (JObject o in ja) {
                    seats.Add(new WsbSeatDetails(o));
                }
                this.Seats = seats;
            }
            token = jsonObject["continuationToken"];
            if (token != null) {
                this.ContinuationToken = (string)token;
            }
        }
        /// <summary>
        /// A null or empty token marks the last page.
        /// </summary>
        public bool MoreToFollow {
            get { return !string.IsNullOrEmpty(this.ContinuationToken); }
        }
        /// <summary>
        /// The incoming seats are added after the current ones in a new list, and the newer page's
        /// token replaces the old one, so merging the final page sets MoreToFollow to false.
        /// </summary>
        internal void Merge(WsbSeatDetailsResultSet seatDetailsResultSet) {
            List<WsbSeatDetails> newList = new List<WsbSeatDetails>(this.Seats);
            foreach (WsbSeatDetails seat in seatDetailsResultSet.Seats)
            {
                newList.Add(seat);
            }
            this.Seats = newList;
            this.ContinuationToken = seatDetailsResultSet.ContinuationToken;
        }
    }
}
