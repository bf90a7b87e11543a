using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// A network section (cellular, wifi): its status leaf and the optional adapter, signal and
	/// data groups.
	/// </summary>
	public class DeviceInfoNetwork : DeviceInfoNode
	{
		protected string[] netLeafNames = new string[] { "status" };
		protected string[] nodeNames = new string[] { "adapter", "address", "operator", "signal", "data" };

		public DeviceInfoNetwork(string name) : base(name, DIN_FLAG_RENDERABLE)
		{
		}

		/// <summary>
		/// The status leaf and the groups the path asks for.
		/// </summary>
		public override bool Build(string rootNode)
		{
			string nodePath = StripRootNodeFromPath(rootNode);

			BuildDeviceInfoLeaf(rootNode, netLeafNames[0]);

			if (QueryIncludeNode(rootNode, nodeNames[0]))
				BuildAdapterInfo(nodePath);
			if (QueryIncludeNode(rootNode, nodeNames[3]))
				BuildSignalStrengthInfo(nodePath);
			if (QueryIncludeNode(rootNode, nodeNames[4]))
				BuildDataInfo(nodePath);
			return true;
		}

		protected void BuildAdapterInfo(string path)
		{
			BuildCompoundNode(nodeNames[0]);
		}

		protected void BuildSignalStrengthInfo(string path)
		{
			BuildCompoundNode(nodeNames[3]);
		}

		protected void BuildDataInfo(string path)
		{
			BuildCompoundNode(nodeNames[4]);
		}
	}

	public class DeviceInfoCellular : DeviceInfoNetwork, CellularRenderer
	{
		public delegate void RenderCellular(CellularRenderer renderer);
		protected internal RenderCellular OnRenderCellular { get; set; }

		public DeviceInfoCellular() : base(NodeName)
		{
		}

		public static string NodeName { get { return "cellular"; } }

		public override bool Render()
		{
			if (OnRenderCellular != null)
				OnRenderCellular(this);
			return true;
		}
	}

	public class DeviceInfoApplications : DeviceInfoNode, ApplicationsRenderer
	{
		public delegate void RenderApplications(ApplicationsRenderer renderer);
		protected internal RenderApplications OnRenderApplications { get; set; }

		public DeviceInfoApplications() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "applications"; } }

		public override bool Render()
		{
			if (OnRenderApplications != null)
				OnRenderApplications(this);
			return true;
		}
	}

	public class DeviceInfoBattery : DeviceInfoNode, BatteryRenderer
	{
		public delegate void RenderBattery(BatteryRenderer renderer);
		protected internal RenderBattery OnRenderBattery { get; set; }

		public DeviceInfoBattery() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "battery"; } }

		public override bool Render()
		{
			if (OnRenderBattery != null)
				OnRenderBattery(this);
			return true;
		}
	}

	public class DeviceInfoCalls : DeviceInfoNode, CallRenderer
	{
		public delegate void RenderCalls(CallRenderer renderer);
		protected internal RenderCalls OnRenderCalls { get; set; }

		public DeviceInfoCalls() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "calls"; } }

		public override bool Render()
		{
			if (OnRenderCalls != null)
				OnRenderCalls(this);
			return true;
		}
	}

	public class DeviceInfoCertificates : DeviceInfoNode, CertificatesRenderer
	{
		public delegate void RenderCertificates(CertificatesRenderer renderer);
		protected internal RenderCertificates OnRenderCertificates { get; set; }

		public DeviceInfoCertificates() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "certificates"; } }

		public override bool Render()
		{
			if (OnRenderCertificates != null)
				OnRenderCertificates(this);
			return true;
		}
	}

	public class DeviceInfoLocation : DeviceInfoNode, LocationRenderer
	{
		public delegate void RenderLocation(LocationRenderer renderer);
		protected internal RenderLocation OnRenderLocation { get; set; }

		public DeviceInfoLocation() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "location"; } }

		public override bool Render()
		{
			if (OnRenderLocation != null)
				OnRenderLocation(this);
			return true;
		}
	}

	public class DeviceInfoMemory : DeviceInfoNode, MemoryRenderer
	{
		public delegate void RenderMemory(MemoryRenderer renderer);
		protected internal RenderMemory OnRenderMemory { get; set; }

		public DeviceInfoMemory() : base(NodeName, DIN_FLAG_RENDERABLE)
		{
		}

		public static string NodeName { get { return "memory"; } }

		public override bool Render()
		{
			if (OnRenderMemory != null)
				OnRenderMemory(this);
			return true;
		}
	}
}
