/*
 * Holds a server process snapshot in the key-value store inherited from Statistics, under category
 * "system". Its values include start time, instance id, version, disk info, processor average,
 * available memory, thread and listener counts, and processed-message totals. ServerStatistics
 * recognises this category when reading XML. Clone copies the stored values into a new instance.
 */
using System;
using System.Xml;
using Newtonsoft.Json;
using Welronix.Util;
using Welronix.Xml;
using System.Runtime.Serialization;

namespace Welronix.Remote.Statistics
{
	[DataContract]
	public class SystemStatistics : Statistics
	{
		#region Constructors
		public SystemStatistics()
			: base()
		{
            // Setting InstanceId here stores an explicit 0 in every new instance, including one
            // later filled from XML.
            this.InstanceId = 0;
        }

		/// <summary>
		/// Chains to this() rather than base(), so the InstanceId default is stored first and a
		/// value read from XML then overwrites it.
		/// </summary>
		public SystemStatistics(XmlNode node)
			: this()
		{
			if (!XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public override object Clone()
		{
			SystemStatistics stat = new SystemStatistics();
			this.CloneValues(stat);
			return stat;
		}
		#endregion
		#region Properties
		[DataMember]
		public override string Category
		{
			get
			{
				return "system";
			}
		}

		[DataMember]
		public long StartTime
		{
			get
			{
				return GetInt64Value("stime");
			}
			set
			{
				SetValue("stime", value);
			}
		}

		[DataMember]
		public long InstanceId
		{
			get
			{
				return GetInt64Value("instid",0);
			}
			set
			{
				SetValue("instid", value);
			}
		}

		[Obsolete("ServerVersion (int) is deprecated, please use Version (string) instead.")]
		public int ServerVersion
		{
			get
			{
				// Turns the version string into an integer via StringUtil.Trim with '.'. int.Parse
				// throws FormatException when the resulting text is not a plain integer, and
				// ArgumentNullException when it is null.
				return int.Parse(StringUtil.Trim(Version, '.'));
			}
		}

		[DataMember]
		public string Version
		{
			get { return GetStringValue("version"); }
			set { SetValue("version", value); }
		}

		[DataMember]
		public string[] DiscInfo
		{
			get
			{
				// Defaults to null rather than an empty array when no disk info is stored.
				return GetStringList("discinfo", (string[])null);
			}
			set
			{
				SetValue("discinfo", value);
			}
		}

		[DataMember]
		public double ProcAverage
		{
			get
			{
				return GetDoubleValue("procavg", 0d);
			}
			set
			{
				SetValue("procavg", value);
			}
		}

		[DataMember]
		public long MemAvailible
		{
			get
			{
				return GetInt64Value("memavail",0);
			}
			set
			{
				SetValue("memavail", value);
			}
		}

		[DataMember]
		public int Threads
		{
			get
			{
				return GetInt32Value("threads", 0);
			}
			set
			{
				SetValue("threads", value);
			}
		}

		[DataMember]
		public int ListenerClients
		{
			get
			{
				return GetInt32Value("lclients", 0);
			}
			set
			{
				SetValue("lclients", value);
			}
		}

		[DataMember]
		public int ActiveMessageThreads
		{
			get
			{
				return GetInt32Value("amthreads", 0);
			}
			set
			{
				SetValue("amthreads", value);
			}
		}

		[DataMember]
		public int ActiveEventThreads
		{
			get
			{
				return GetInt32Value("aethreads", 0);
			}
			set
			{
				SetValue("aethreads", value);
			}
		}

		[DataMember]
		public long TotMessagesProcessed
		{
            get
            {
                return GetInt64Value("tmproc", 0);
            }
            set
            {
                SetValue("tmproc", value);
            }
		}

		[DataMember]
		public long TotEventsProcessed
		{
            get
            {
                return GetInt64Value("teproc", 0);
            }
            set
            {
                SetValue("teproc", value);
            }            
        }
		#endregion
    }
}
