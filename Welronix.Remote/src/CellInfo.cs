/*
 * Holds one mobile cell's identity (cell id, country code, network code and area code) together
 * with the coordinates inherited from Location, and fills those coordinates from geolocation
 * responses. ReadOpenCellId and ReadLocationAPI parse XML replies with an "rsp" root, and
 * ReadGoolgeGeoLocation parses a JSON reply; each parser overwrites latitude, longitude and
 * accuracy on this instance and, for the XML parsers, stamps retrieval time. XmlWrite and XmlRead
 * persist the cell fields as attributes and pass the coordinates to the base class. Equality and
 * hashing use only the four cell numbers, so two instances at different coordinates or with
 * different names still compare equal.
 */
using System;
using Welronix.Xml;
using Codeplex.Data;
using System.Text;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class CellInfo : Location, IXmlReadWrite, ICloneable
    {
        public const string XMLNODENAME = "cellinfo";

        /// <summary>
        /// Stays zero unless set by a constructor or StorageId; Update does not copy it, and Equals
        /// and GetHashCode ignore it.
        /// </summary>
        private long storageId;
        private int cid;
        private int mcc;
        private int mnc;
        private int lac;
        private string name = "";

        public CellInfo()
        {

        }

        /// <summary>
        /// Takes mnc before mcc, so callers must pass the network code in the third position and
        /// the country code in the fourth.
        /// </summary>
        public CellInfo( long storageId, int cid, int mnc, int mcc, int lac )
        {
            this.storageId = storageId;
            this.cid = cid;
            this.mcc = mcc;
            this.mnc = mnc;
            this.lac = lac;
        }

        public CellInfo(long storageId, int cid, int mnc, int mcc, int lac, string name, double latitude, double longitude, double accuracy, long retrieved )
            : this( storageId, cid, mnc, mcc, lac )
        {
            this.name = name;
            this.longitude = longitude;
            this.latitude = latitude;
            this.accuracy = accuracy;
            this.retrieved = retrieved;
        }

        /// <summary>
        /// Throws when XmlRead rejects the node, which happens when its name is not "cellinfo" in
        /// any letter case.
        /// </summary>
        public CellInfo( XmlNode node )
        {
            if ( !this.XmlRead( node ) )
            {
                throw new Exception( "Failed to read XmlNode!" );
            }
        }

        /// <summary>
        /// Copies everything except storageId, so a stored record keeps its identity while taking
        /// another cell's data.
        /// </summary>
        public void Update( CellInfo c )
        {
            this.cid = c.cid;
            this.mcc = c.mcc;
            this.mnc = c.mnc;
            this.lac = c.lac;
            this.longitude = c.longitude;
            this.latitude = c.latitude;
            this.name = c.name;
            this.accuracy = c.accuracy;
            this.retrieved = c.retrieved;
        }

        public bool HasCellData
        {
            get
            {
                // Zero or negative in any of the four numbers counts as missing; for example, cid
                // 1808, mcc 440, mnc 20 and lac 0 gives false.
                return this.cid > 0 && this.mcc > 0 && this.mnc > 0 && this.lac > 0;
            }
        }

        public long StorageId
        {
            get
            {
                return storageId;
            }
            set
            {
                this.storageId = value;
            }
        }
        
        public int CellId
        {
            get { return this.cid; }
            set { this.cid = value; }
        }

        public int MobileNetworkCode
        {
            get { return this.mnc; }
            set { this.mnc = value; }
        }

        public int MobileCountryCode
        {
            get { return this.mcc; }
            set { this.mcc = value; }
        }

        public int LocalAreaCode
        {
            get { return this.lac; }
            set { this.lac = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        // OPT: open cellid
        /*
         * <rsp stat="ok" version="1.2">
         *   <header>
         *     <cell radio="gsm" mcc="440" mnc="20" lac="31592" cellId="1808" />
         *   </header>
         *   <cell lat="35.217842" lon="136.609025" range="810" samples="131" averageSignalStrength="-68" unit="ASUNIT" radio="gsm" mcc="440" mnc="20" lac="31592" cellId="1808" />
         * </rsp> 
        */
        public bool ReadOpenCellId( string xml, out bool foundCell )
        {
            // Returns true whenever stat is "ok" and a cell element exists, even when the cell id
            // is missing; foundCell reports separately whether a real cell matched.
            bool result = false;
            foundCell = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities named in the
                // response.
                doc.XmlResolver = null;
                doc.LoadXml( xml );
                XmlNode rspNode = doc.SelectSingleNode( "/rsp" );
                if (rspNode != null)
                {
                    if ( XmlHelper.GetAttribute( rspNode, "stat", "" ).Equals("ok", StringComparison.CurrentCultureIgnoreCase ) )
                    {
                        XmlNode cell = doc.SelectSingleNode( "/rsp/cell" );
                        if ( cell != null )
                        {
                            // For the sample above, cellId 1808 gives foundCell true, latitude
                            // 35.217842, longitude 136.609025, and the "range" value 810 becomes
                            // accuracy.
                            foundCell = XmlHelper.GetAttributeAsInt( cell, "cellId", 0 ) > 0;
                            this.latitude = XmlHelper.GetAttributeAsDouble( cell, "lat", 0D );
                            this.longitude = XmlHelper.GetAttributeAsDouble( cell, "lon", 0D );
                            this.accuracy = XmlHelper.GetAttributeAsDouble( cell, "range", 0D );
                            // Local time converted to a file time; ToString turns it back with
                            // DateTime.FromFileTime.
                            this.retrieved = DateTime.Now.ToFileTime();

                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Same flow as ReadOpenCellId, but accuracy comes from an "accuracy" attribute and no
        /// found flag is reported.
        /// </summary>
        public bool ReadLocationAPI(string xml)
        {
            bool result = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNode rspNode = doc.SelectSingleNode("/rsp");
                if (rspNode != null)
                {
                    if (XmlHelper.GetAttribute(rspNode, "stat", "").Equals("ok", StringComparison.CurrentCultureIgnoreCase))
                    {
                        XmlNode cell = doc.SelectSingleNode("/rsp/cell");
                        if (cell != null)
                        {
                            this.latitude = XmlHelper.GetAttributeAsDouble(cell, "lat", 0D);
                            this.longitude = XmlHelper.GetAttributeAsDouble(cell, "lon", 0D);
                            this.accuracy = XmlHelper.GetAttributeAsDouble(cell, "accuracy", 0D);
                            this.retrieved = DateTime.Now.ToFileTime();

                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        //  Google geolocation API
        /*
         * Description https://developers.google.com/maps/documentation/geolocation/intro?hl=ja
         * Request : https://maps.googleapis.com/maps/api/geolocation/json?key=YOUR_API_KEY
         * Methods : https://developers.google.com/maps/documentation/geolocation/intro?hl=ja
         * Example
		    {
			   "cellTowers": [
			      {
			        "cellId": 55555,
			        "locationAreaCode": 2506,
			        "mobileCountryCode": 230,
			        "mobileNetworkCode": 15
			      },
			    ]
		    }
		    → Response :
		    {
			 "location": {
				"lat": 51.0,
				"lng": -0.1
			  },
			  "accuracy": 1200.4
			}
         */
        // return success
        public bool ReadGoolgeGeoLocation(string jsondata, out int errorCode)
        {
            // The result is true only on the "location" branch; an "error" object yields false
            // with its code, and a reply with neither throws.
            bool result = false;
            try
            {
                dynamic wdata = DynamicJson.Parse(jsondata);
                if (wdata.IsDefined("location"))
                {
                    this.latitude = Convert.ToDouble(wdata.location.lat);
                    this.longitude = Convert.ToDouble(wdata.location.lng);
                    this.accuracy = Convert.ToDouble(wdata.accuracy);

                    errorCode = 0;
                    result = true;
                }
                else
                {
                    if (wdata.IsDefined("error"))
                    {
                        // Leaves the coordinates untouched, so the instance keeps whatever
                        // position it had before the failed lookup.
                        errorCode = Convert.ToInt32(wdata.error.code);
                    }
                    else
                    {
                        errorCode = 0;
                        throw new Exception("Failed to parse json data: " + jsondata);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        public override string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement element = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, element, "cid", this.cid.ToString());
            XmlHelper.AppendAttribute(doc, element, "mnc", this.mnc.ToString());
            XmlHelper.AppendAttribute(doc, element, "mcc", this.mcc.ToString());
            XmlHelper.AppendAttribute(doc, element, "lac", this.lac.ToString());
            XmlHelper.AppendAttribute(doc, element, "name", this.name);
            // The base class appends its own coordinate attributes to the same element, so the
            // cell and location data end up on one "cellinfo" node.
            base.XmlWrite(doc, element);
            return element;
        }

        public override bool XmlRead( XmlNode node )
        {
            // Lowercasing the node name lets "CellInfo" or "CELLINFO" match the constant.
            if ( node.Name.ToLower().Equals( XMLNODENAME ) )
            {
                // Each default is the current field value, so an attribute absent from the node
                // leaves that field unchanged instead of zeroing it.
                this.cid = XmlHelper.GetAttributeAsInt(node, "cid", this.cid);
                this.mnc = XmlHelper.GetAttributeAsInt(node, "mnc", this.mnc);
                this.mcc = XmlHelper.GetAttributeAsInt(node, "mcc", this.mcc);
                this.lac = XmlHelper.GetAttributeAsInt(node, "lac", this.lac);
                this.name = XmlHelper.GetAttribute(node, "name", this.name);
                base.XmlRead(node);
                return true;
            }
            return false;
        }
        
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // With name "A", cid 1808, mcc 440, mnc 20 and lac 31592 and no coordinates, the
            // result is "A [cid:1808_mcc:440_mnc:20_lac:31592]".
            if ( this.name.HasContent() )
                sb.Append( this.name + " " );
            sb.Append("[");
            sb.Append( String.Format( "cid:{0}_mcc:{1}_mnc:{2}_lac:{3}", this.cid, this.mcc, this.mnc, this.lac ) );

            if(this.HasCoordinates)
                sb.Append(String.Format("la:{0}_lo:{1}_ac:{2}_rt:{3}", this.latitude, this.longitude, this.accuracy, StringUtil.ToCompactDateTimeString( DateTime.FromFileTime( this.retrieved) ) ));

            sb.Append("]");

            return sb.ToString();
        }

        public object Clone()
        {
            // Passes mnc before mcc to match the constructor's parameter order; all fields are
            // value types or strings, so the copy shares no mutable state.
            return new CellInfo(this.storageId, this.cid, this.mnc, this.mcc, this.lac, this.name, this.latitude, this.longitude, this.accuracy, this.retrieved);
        }

        public override bool Equals(object obj)
        {
            CellInfo test = obj as CellInfo;
            if (test == null)
                return false;
            // Name, storageId and coordinates are ignored, matching GetHashCode so equal cells
            // hash alike in dictionaries and sets.
            return this.Equals(test.cid, test.mnc, test.mcc, test.lac);
        }

        /// <summary>
        /// The int fields widen to long for the comparison, so any int values can be checked
        /// against this overload.
        /// </summary>
        public bool Equals( long cid, long mnc, long mcc, long lac )
        {
            if(cid == this.cid && mnc == this.mnc && mcc == this.mcc && lac == this.lac )
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // An int's hash is its own value, so this is the sum of the four numbers; for 1808,
            // 20, 440 and 31592 it is 33860, and distinct cells with the same sum collide.
            return this.cid.GetHashCode() + this.mnc.GetHashCode() + this.mcc.GetHashCode() + this.lac.GetHashCode();
        }
    }
}
