/*
 * Provides the "storage" section, whose memcards list is rebuilt on every render. Render empties
 * the list and then invokes the callback. The callback calls AddMemoryCard once per card, and each
 * call appends a memcard entry with path, attributes, free and total leaves.
 */
using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
public class DeviceInfoStorage : DeviceInfoNode, StorageRenderer
	{
	public delegate void RenderStorage(StorageRenderer renderer);
	protected internal RenderStorage OnRenderStorage { get; set; }

	public string[] nodeNames = new string[] {"memcards"};
	public const int NODE_MEMCARDS = 0;

	public DeviceInfoStorage() :
	       base(DeviceInfoStorage.NodeName, esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "storage"; }
		}


	public override bool Build(string rootNode)
		{
		// The memcards node exists only if Build selected it, and both Render and AddMemoryCard do
		// nothing without it.
		if(QueryIncludeNode(rootNode,nodeNames[NODE_MEMCARDS]))
			BuildCompoundNode(nodeNames[NODE_MEMCARDS]);
		return(true);
		}

	public override bool Render()
		{
		DeviceInfoNode storageNode;
		if((storageNode=GetDeviceInfoNode(nodeNames[NODE_MEMCARDS]))!=null)
			{
			// Old entries are dropped before the callback runs, so each render holds only the
			// cards reported during it, never cards left from a previous render.
			storageNode.DropChildren();
			if(OnRenderStorage!=null)
				OnRenderStorage(this);
			}
		return(true);
		}


	public void AddMemoryCard(string path, MemoryCardAttributes attributes, long free, long total)
		{
		DeviceInfoNode storageNode;
		if((storageNode=GetDeviceInfoNode(nodeNames[NODE_MEMCARDS]))!=null)
			{
			DeviceInfoNode memCardNode = storageNode.AppendChild(new CompoundNode("memcard"));
			DeviceInfoLeaf leafNode = new DeviceInfoLeaf("path");
			leafNode.SetValue(path);
			memCardNode.AppendChild(leafNode);
			leafNode = new DeviceInfoLeaf("attributes");
			// The attributes are stored as their numeric value.
			leafNode.SetValue((int) attributes);
			memCardNode.AppendChild(leafNode);
			leafNode = new DeviceInfoLeaf("free");
			leafNode.SetValue(free);
			memCardNode.AppendChild(leafNode);
			leafNode = new DeviceInfoLeaf("total");
			leafNode.SetValue(total);
			memCardNode.AppendChild(leafNode);
			}
		}
	}
}
