/*
 * Builds the "state" section: an always-present activelogging node plus whichever sub-sections the
 * path selects, with the network parts grouped under their own compound node. Unlike the other
 * sections, it tests each name against the first element of the path only, and gives each child
 * the path with that element removed. RenderActiveLogging walks a node tree and records every
 * template log entry under a logging node.
 */
using Welronix.Archive;

namespace Welronix.DeviceInfo
{
public class DeviceInfoState : DeviceInfoNode
	{
	public string[]	nodeNames = new string[] {"activelogging","battery","network","memory","location","time","calls"};
	public const int NODE_ACTIVELOGGING = 0;
	public const int NODE_BATTERY       = 1;
	public const int NODE_NETWORK       = 2;
	public const int NODE_MEMORY        = 3;
	public const int NODE_LOCATION      = 4;
	public const int NODE_TIME          = 5;
	public const int NODE_CALLS         = 6;

	public DeviceInfoState() :
	       base(DeviceInfoState.NodeName, DeviceInfoNode.esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "state"; }
		}

	public override bool Build(string rootNode)
		{
		DeviceInfoNode childNode;

		// firstNode is what QueryIncludeNode is tested against here; subNodes, with that element
		// stripped, is what each chosen child's Build receives.
		string firstNode = DeviceInfoNode.RootNodeFromPath(rootNode);
		// and skip the first node for our contained ones..
		string subNodes  = DeviceInfoNode.StripRootNodeFromPath(rootNode);

		// build 'activelogging' section
		CompoundNode logNode = BuildCompoundNode(nodeNames[NODE_ACTIVELOGGING]);
		// The activelogging node is built whatever the path says; the flag change runs only if
		// BuildCompoundNode returned a node.
		if((childNode=logNode)!=null)
			childNode.ModifyFlags(esDeviceInfoFlags.Ephemeral_Less,true);

		// As in the root, an existing child is reused and only a missing one is appended, so
		// calling Build again adds no duplicates.
		if(QueryIncludeNode(firstNode,DeviceInfoSecurity.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoSecurity.NodeName))==null)
				childNode = AppendChild(new DeviceInfoSecurity());
			childNode.Build(subNodes);
			}
		if(QueryIncludeNode(firstNode,DeviceInfoBattery.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoBattery.NodeName))==null)
				childNode = AppendChild(new DeviceInfoBattery());
			childNode.Build(subNodes);
			}
		// Network has no class of its own; BuildNetworkInfo creates a "network" compound node and
		// puts the cellular and wifi sections under it.
		if(QueryIncludeNode(firstNode,nodeNames[NODE_NETWORK]))
			BuildNetworkInfo(subNodes);

		if(QueryIncludeNode(firstNode,DeviceInfoMemory.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoMemory.NodeName))==null)
				childNode = AppendChild(new DeviceInfoMemory());
			childNode.Build(subNodes);
			}
		if(QueryIncludeNode(firstNode,DeviceInfoLocation.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoLocation.NodeName))==null)
				childNode = AppendChild(new DeviceInfoLocation());
			childNode.Build(subNodes);
			}
		if(QueryIncludeNode(firstNode,DeviceInfoTime.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoTime.NodeName))==null)
				childNode = AppendChild(new DeviceInfoTime());
			childNode.Build(subNodes);
			}
		if(QueryIncludeNode(firstNode,DeviceInfoCalls.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoCalls.NodeName))==null)
				childNode = AppendChild(new DeviceInfoCalls());
			childNode.Build(subNodes);
			}
		return(true);
		}

	public override string ToXml(long refTime)
		{
		return(base.ToXml(refTime));
		}

	/// <summary>
	/// Recurses depth first through currentNode and all of its descendants, appending one
	/// "deviceinfonode" entry to loggingNode for each node that is both a template and a log entry.
	/// </summary>
	void RenderActiveLogging(DeviceInfoNode currentNode, DeviceInfoNode loggingNode)
		{
		if((currentNode.IsTemplate==true) && (currentNode.IsLogEntry==true))
			{
			DeviceInfoLeaf loggingNodeLeaf;
			// Each entry always gets a "path" leaf. It is left without a value when GetFullPath
			// returns null, and "name" and "started" leaves are added only when the node has
			// LogInfo.
			CompoundNode   loggingNodeEntry = new CompoundNode("deviceinfonode");

			loggingNode.AppendChild(loggingNodeEntry);

			loggingNodeLeaf = new DeviceInfoLeaf("path");
			LogEntryInfo logEntry;
			string path;
			if((path=currentNode.GetFullPath())!=null)
				loggingNodeLeaf.SetValue(path);
			loggingNodeEntry.AppendChild(loggingNodeLeaf);

			if((logEntry=currentNode.LogInfo)!=null)
				{
				loggingNodeLeaf = new DeviceInfoLeaf("name");
				loggingNodeLeaf.SetValue(logEntry.name);
				loggingNodeEntry.AppendChild(loggingNodeLeaf);

				loggingNodeLeaf = new DeviceInfoLeaf("started");
				loggingNodeLeaf.SetValue(logEntry.started);
				loggingNodeEntry.AppendChild(loggingNodeLeaf);
				}
			}
		for(ArchiveNode childNode=currentNode.Nodes; childNode!=null; childNode=childNode.NextNode)
			RenderActiveLogging((DeviceInfoNode) childNode,loggingNode);
		}

	void BuildNetworkInfo(string subNodes)
		{
		// subNodes still begins with the cellular or wifi name used by QueryIncludeNode; that
		// element is stripped again before the chosen child builds.
		string subSubNodes = DeviceInfoNode.StripRootNodeFromPath(subNodes);
		CompoundNode netNode = BuildCompoundNode(nodeNames[NODE_NETWORK]);
		// The network node is given the Ephemeral_MaybeLess flag on every build, while
		// activelogging gets Ephemeral_Less.
		netNode.ModifyFlags(esDeviceInfoFlags.Ephemeral_MaybeLess,true);

		DeviceInfoNode myNode;
		if(QueryIncludeNode(subNodes,DeviceInfoCellular.NodeName))
			{
			if((myNode=netNode.GetDeviceInfoNode(DeviceInfoCellular.NodeName))==null)
				myNode = netNode.AppendChild(new DeviceInfoCellular());
			myNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoWifi.NodeName))
			{
			if((myNode=netNode.GetDeviceInfoNode(DeviceInfoWifi.NodeName))==null)
				myNode = netNode.AppendChild(new DeviceInfoWifi());
			myNode.Build(subSubNodes);
			}
		}
	}
}
