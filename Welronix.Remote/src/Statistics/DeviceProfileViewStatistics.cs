/*
 * Holds per-manufacturer and per-profile device counts for a view, stored as keyed values in the
 * base Statistics store. Both the parameterless constructor and SetDefaultValues set a zero count
 * and empty arrays. The XmlNode constructor instead fills the values from XML and throws if
 * reading fails, and nothing in this class computes the figures.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Remote.Device;

namespace Welronix.Remote.Statistics
{
	using Welronix.Collection;

	[DataContract]
	public class DeviceProfileViewStatistics : Statistics
	{
		#region Constructors

		public DeviceProfileViewStatistics()
		{
			this.DeviceCount = 0;
			this.DevicesPerManufacturerArray = new Tuple<String, String, int>[0];
			this.DevicesPerProfileArray = new Tuple<String, String, int>[0];
		}

		/// <exception cref="ArgumentNullException">node is null.</exception>
		/// <exception cref="Exception">Could not parse <paramref name="node" />.</exception>
		public DeviceProfileViewStatistics(XmlNode node)
		{
			if (!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public void SetDefaultValues()

		{
			this.DeviceCount = 0;
			this.DevicesPerManufacturerArray = new Tuple<String, String, int>[0];
			this.DevicesPerProfileArray = new Tuple<String, String, int>[0];
		}

		/// <summary>
		/// Returns a clone of statistics.
		/// </summary>
		public override object Clone()
		{
			// The new instance already holds the constructor's defaults before it is passed to the
			// base CloneValues.
			DeviceProfileViewStatistics dVS = new DeviceProfileViewStatistics();
			this.CloneValues(dVS);
			return dVS;
		}

		#endregion

		#region Properties

		[DataMember]
		public override string Category
		{
			get { return "deviceProfileView"; }
		}

		[DataMember]
		public Int64 Created
		{
			get { return this.GetInt64Value("created", 0L); }
			// Created reads as 0 when no "created" value is stored.
			set { this.SetValue("created", value); }
		}

		public override string ToString()
		{
			return String.Format("{0}-domain:{1}-path:{2}-created:{3}",
				this.Name, this.Domain, this.Path, this.Created);
		}

		/// <summary>
		/// Beyond base.Clear, this override sets only DeviceCount, Domain and Path. It does not
		/// touch the two arrays.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			this.Domain = "";
			this.Path = "";
			this.DeviceCount = 0;
		}

		[DataMember]
		public String Domain
		{
			get { return this.GetStringValue("dm"); }
			set { this.SetValue("dm", value); }
		}

		[DataMember]
		public String Path
		{
			get { return this.GetStringValue("path", "root"); }
			set { this.SetValue("path", value); }
		}

		[DataMember]
		public int DeviceCount
		{
			get { return this.GetInt32Value("DeviceCount", 0); }
			set { this.SetValue("DeviceCount", value); }
		}

		[DataMember]
		public Tuple<String, String, int>[] DevicesPerManufacturerArray
		{
			get { return (Tuple<String, String, int>[])this.GetValue("DevicesPerManufacturerArray"); }
			set { this.SetValue("DevicesPerManufacturerArray", value); }
		}

		[DataMember]
		public Tuple<String, String, int>[] DevicesPerProfileArray
		{
			get { return (Tuple<String, String, int>[])this.GetValue("DevicesPerProfileArray"); }
			set { this.SetValue("DevicesPerProfileArray", value); }
		}
		#endregion

		private void Populate(IDirectoryNode[] devices)
		{

		}
	}
}
