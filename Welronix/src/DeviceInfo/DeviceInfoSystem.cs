/*
 * Provides the "system" section: six groups (os, product, processor, memory, screen, enterprise),
 * each a compound node holding named leaves. Build chooses which groups to create from the path.
 * The write-only properties fill the leaves, which the attached callback does through the
 * SystemRenderer interface when Render runs. Each property addresses its leaf by group name plus
 * leaf name, using the parallel name arrays and index constants.
 */
using System;
using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
public class DeviceInfoSystem : DeviceInfoNode, SystemRenderer
	{
	public delegate void RenderSystem(SystemRenderer renderer);
	protected internal RenderSystem OnRenderSystem { get; set; }

	/// <summary>
	/// Each name array is paired with the constants that follow it, and a constant is the position
	/// of its name. Reordering an array without changing its constants would put values under the
	/// wrong names.
	/// </summary>
	public string[]	nodeNames = new string[] {"os","product","processor","memory","screen","enterprise"};
	public const int NODE_OS         = 0;
	public const int NODE_PRODUCT    = 1;
	public const int NODE_PROCESSOR  = 2;
	public const int NODE_MEMORY     = 3;
	public const int NODE_SCREEN     = 4;
	public const int NODE_ENTERPRISE = 5;
	/// <summary>
	/// osLeafNames, prodLeafNames, enterpriseLeafNames, procLeafNames, memLeafNames and
	/// srcLeafNames list the leaves of one group each; srcLeafNames belongs to the screen group.
	/// </summary>
	public string[]	osLeafNames   = new string[] {"class","platform","version","language","basebandversion"};
	public const int LEAF_OS_CLASS           = 0;
	public const int LEAF_OS_PLATFORM        = 1;
	public const int LEAF_OS_VERSION         = 2;
	public const int LEAF_OS_LANGUAGE        = 3;
	public const int LEAF_OS_BASEBANDVERSION = 4;
	public string[]	prodLeafNames = new string[] {"model","manufacturer","serialno","displayname"};
	public const int LEAF_PROD_MODEL         = 0;
	public const int LEAF_PROD_MANUFACTURER  = 1;
	public const int LEAF_PROD_SERIALNO      = 2;
	public const int LEAF_PROD_DISPLAYNAME   = 3;
	public string[]	enterpriseLeafNames = new string[] {"id"};
	public const int LEAF_ENTERPRISE_ID        = 0;
	public string[]	procLeafNames = new string[] {"name","type","family"};
	public const int LEAF_PROC_NAME          = 0;
	public const int LEAF_PROC_TYPE          = 1;
	public const int LEAF_PROC_FAMILY        = 2;
	public string[]	memLeafNames  = new string[] {"ramsize","romsize","pagesize"};
	public const int LEAF_MEM_RAMSIZE        = 0;
	public const int LEAF_MEM_ROMSIZE        = 1;
	public const int LEAF_MEM_PAGESIZE       = 2;
	public string[]	srcLeafNames  = new string[] {"width","height","bpp"};
	public const int LEAF_SCR_WIDTH          = 0;
	public const int LEAF_SCR_HEIGHT         = 1;
	public const int LEAF_SCR_BPP            = 2;

	protected internal DeviceInfoSystem() :
	                   base(DeviceInfoSystem.NodeName, esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "system"; }
		}


	/// <summary>
	/// Groups are tested in the order os, product, enterprise, processor, memory, screen, which
	/// differs from their array order. The order only affects the order in which new groups are
	/// created.
	/// </summary>
	public override bool Build(string rootNode)
		{
		// The group name is tested against the full path, while the leaves inside a group are
		// tested against the path with its first element removed.
		string subNodes = StripRootNodeFromPath(rootNode);

		if(QueryIncludeNode(rootNode,nodeNames[NODE_OS]))
			BuildOsInfo(subNodes);
		if(QueryIncludeNode(rootNode,nodeNames[NODE_PRODUCT]))
			BuildProductInfo(subNodes);
		if(QueryIncludeNode(rootNode,nodeNames[NODE_ENTERPRISE]))
			BuildEnterpriseInfo(subNodes);
		if(QueryIncludeNode(rootNode,nodeNames[NODE_PROCESSOR]))
			BuildProcessorInfo(subNodes);
		if(QueryIncludeNode(rootNode,nodeNames[NODE_MEMORY]))
			BuildMemoryInfo(subNodes);
		if(QueryIncludeNode(rootNode,nodeNames[NODE_SCREEN]))
			BuildScreenInfo(subNodes);

		return(true);
		}

	/// <summary>
	/// Without a callback, Render succeeds and the leaves keep their current values.
	/// </summary>
	public override bool Render()
		{
		if(OnRenderSystem!=null)
			OnRenderSystem(this);
		return(true);
		}
	void BuildOsInfo(string subNodes)
		{
		CompoundNode osNode;

		// Each group node comes from BuildCompoundNode and then offers every one of its leaf names
		// to BuildDeviceInfoLeaf with the same stripped path.
		osNode = BuildCompoundNode(nodeNames[NODE_OS]);

		osNode.BuildDeviceInfoLeaf(subNodes,osLeafNames[LEAF_OS_CLASS]);
		osNode.BuildDeviceInfoLeaf(subNodes,osLeafNames[LEAF_OS_PLATFORM]);
		osNode.BuildDeviceInfoLeaf(subNodes,osLeafNames[LEAF_OS_VERSION]);
		osNode.BuildDeviceInfoLeaf(subNodes,osLeafNames[LEAF_OS_LANGUAGE]);
		osNode.BuildDeviceInfoLeaf(subNodes,osLeafNames[LEAF_OS_BASEBANDVERSION]);
		}
	void BuildProductInfo(string subNodes)
		{
		CompoundNode productNode;

		productNode = BuildCompoundNode(nodeNames[NODE_PRODUCT]);
		productNode.BuildDeviceInfoLeaf(subNodes,prodLeafNames[LEAF_PROD_MODEL]);
		productNode.BuildDeviceInfoLeaf(subNodes,prodLeafNames[LEAF_PROD_MANUFACTURER]);
		productNode.BuildDeviceInfoLeaf(subNodes,prodLeafNames[LEAF_PROD_SERIALNO]);
		productNode.BuildDeviceInfoLeaf(subNodes,prodLeafNames[LEAF_PROD_DISPLAYNAME]);
		}
	void BuildEnterpriseInfo(string subNodes)
		{
		CompoundNode enterpriseNode;

		enterpriseNode = BuildCompoundNode(nodeNames[NODE_ENTERPRISE]);
		// The enterprise group holds only the single id leaf.
		enterpriseNode.BuildDeviceInfoLeaf(subNodes,enterpriseLeafNames[LEAF_ENTERPRISE_ID]);
		}
	void BuildProcessorInfo(string subNodes)
		{
		CompoundNode processorNode;

		processorNode = BuildCompoundNode(nodeNames[NODE_PROCESSOR]);
		processorNode.BuildDeviceInfoLeaf(subNodes,procLeafNames[LEAF_PROC_NAME]);
		processorNode.BuildDeviceInfoLeaf(subNodes,procLeafNames[LEAF_PROC_TYPE]);
		processorNode.BuildDeviceInfoLeaf(subNodes,procLeafNames[LEAF_PROC_FAMILY]);
		}
	void BuildMemoryInfo(string subNodes)
		{
		CompoundNode memoryNode;

		memoryNode = BuildCompoundNode(nodeNames[NODE_MEMORY]);
		memoryNode.BuildDeviceInfoLeaf(subNodes,memLeafNames[LEAF_MEM_RAMSIZE]);
		memoryNode.BuildDeviceInfoLeaf(subNodes,memLeafNames[LEAF_MEM_ROMSIZE]);
		memoryNode.BuildDeviceInfoLeaf(subNodes,memLeafNames[LEAF_MEM_PAGESIZE]);
		}
	void BuildScreenInfo(string subNodes)
		{
		CompoundNode screenNode;

		screenNode = BuildCompoundNode(nodeNames[NODE_SCREEN]);
		screenNode.BuildDeviceInfoLeaf(subNodes,srcLeafNames[LEAF_SCR_WIDTH]);
		screenNode.BuildDeviceInfoLeaf(subNodes,srcLeafNames[LEAF_SCR_HEIGHT]);
		screenNode.BuildDeviceInfoLeaf(subNodes,srcLeafNames[LEAF_SCR_BPP]);
		}
	public string OsClass
		{
		// Every setter goes through SetNodeLeafValue with the group name and leaf name, so a value
		// can only land in a group and leaf that Build created.
		set { SetNodeLeafValue(nodeNames[NODE_OS],osLeafNames[LEAF_OS_CLASS],value); }
		}
	public string OsPlatform
		{
		set { SetNodeLeafValue(nodeNames[NODE_OS],osLeafNames[LEAF_OS_PLATFORM],value); }
		}
	public string OsVersion
		{
		set { SetNodeLeafValue(nodeNames[NODE_OS],osLeafNames[LEAF_OS_VERSION],value); }
		}
	public string OsLanguage
		{
		set { SetNodeLeafValue(nodeNames[NODE_OS],osLeafNames[LEAF_OS_LANGUAGE],value); }
		}
	public string OsBasebandVersion
		{
		set { SetNodeLeafValue(nodeNames[NODE_OS],osLeafNames[LEAF_OS_BASEBANDVERSION],value); }
		}
	public string ProductModel
		{
		set { SetNodeLeafValue(nodeNames[NODE_PRODUCT],prodLeafNames[LEAF_PROD_MODEL],value); }
		}
	public string ProductManufacturer
		{
		set { SetNodeLeafValue(nodeNames[NODE_PRODUCT],prodLeafNames[LEAF_PROD_MANUFACTURER],value); }
		}
	public string ProductSerialNo
		{
		set { SetNodeLeafValue(nodeNames[NODE_PRODUCT],prodLeafNames[LEAF_PROD_SERIALNO],value); }
		}
	public string ProductDisplayName
		{
		set { SetNodeLeafValue(nodeNames[NODE_PRODUCT],prodLeafNames[LEAF_PROD_DISPLAYNAME],value); }
		}
	public string EnterpriseId
		{
		set { SetNodeLeafValue(nodeNames[NODE_ENTERPRISE],enterpriseLeafNames[LEAF_ENTERPRISE_ID],value); }
		}
	public string ProcessorName
		{
		set { SetNodeLeafValue(nodeNames[NODE_PROCESSOR],procLeafNames[LEAF_PROC_NAME],value); }
		}
	public string ProcessorType
		{
		set { SetNodeLeafValue(nodeNames[NODE_PROCESSOR],procLeafNames[LEAF_PROC_TYPE],value); }
		}
	public string ProcessorFamily
		{
		set { SetNodeLeafValue(nodeNames[NODE_PROCESSOR],procLeafNames[LEAF_PROC_FAMILY],value); }
		}
	public long MemoryRamSize
		{
		// Numeric values are stored as text through Convert.ToString; for example a RAM size of
		// 536870912 is stored as "536870912".
		set { SetNodeLeafValue(nodeNames[NODE_MEMORY],memLeafNames[LEAF_MEM_RAMSIZE],Convert.ToString(value)); }
		}
	public long MemoryRomSize
		{
		set { SetNodeLeafValue(nodeNames[NODE_MEMORY],memLeafNames[LEAF_MEM_ROMSIZE],Convert.ToString(value)); }
		}
	public int MemoryPageSize
		{
		set { SetNodeLeafValue(nodeNames[NODE_MEMORY],memLeafNames[LEAF_MEM_PAGESIZE],Convert.ToString(value)); }
		}
	public int ScreenWidth
		{
		// Screen width, height and bits per pixel are stored as text in the same way as the memory
		// sizes.
		set { SetNodeLeafValue(nodeNames[NODE_SCREEN],srcLeafNames[LEAF_SCR_WIDTH],Convert.ToString(value)); }
		}
	public int ScreenHeight
		{
		set { SetNodeLeafValue(nodeNames[NODE_SCREEN],srcLeafNames[LEAF_SCR_HEIGHT],Convert.ToString(value)); }
		}
	public int ScreenBpp
		{
		set { SetNodeLeafValue(nodeNames[NODE_SCREEN],srcLeafNames[LEAF_SCR_BPP],Convert.ToString(value)); }
		}
	}
}
