/*
 * Builds and fills the agent's section from path selection, keeping plugin entries in a list that
 * each render rebuilds. Build can create an engine group with fixed leaves and an empty plugins
 * list, plus settings and deployments leaves that take XML text. Render empties the plugins list
 * before running the callback. AddEnginePlugin then appends one entry per call, so the list holds
 * only what the latest render reported.
 */
using System;
using Welronix.DeviceInfo.Render;

namespace	Welronix.DeviceInfo
{
/// <summary>
/// Node "welronix" holding the agent engine's details plus settings and deployments XML; values are
/// filled by the OnRenderWelronix callback at render time.
/// </summary>
public class DeviceInfoWelronix : DeviceInfoNode, WelronixRenderer
	{
	public delegate void RenderWelronix(WelronixRenderer renderer);

	protected internal RenderWelronix OnRenderWelronix { get; set; }

	/// <summary>
	/// The NODE_* and LEAF_ENGINE_* constants are positions in these two arrays and must stay in
	/// step with them.
	/// </summary>
	public string[]	nodeNames = new string[] {"engine","settings","deployments"};
	public const int NODE_ENGINE      = 0;
	public const int NODE_SETTINGS    = 1;
	public const int NODE_DEPLOYMENTS = 2;
	public string[]	engineLeafNames = new string[] {"controlversion","path","version","plugins","supports"};
	public const int LEAF_ENGINE_CONTROLVERSION = 0;
	public const int LEAF_ENGINE_PATH           = 1;
	public const int LEAF_ENGINE_VERSION        = 2;
	public const int LEAF_ENGINE_PLUGINS        = 3;
	public const int LEAF_ENGINE_SUPPORTS       = 4;

	public DeviceInfoWelronix() :
	       base(DeviceInfoWelronix.NodeName, DeviceInfoNode.esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "welronix"; }
		}


	public override bool Build(string rootNode)
		{
		string subNodes = StripRootNodeFromPath(rootNode);

		if(QueryIncludeNode(rootNode,nodeNames[NODE_ENGINE]))
			BuildEngineInfo(subNodes);

		// Settings and deployments are leaves directly on this node and are tested against the
		// full path, unlike the engine leaves, which use the stripped path.
		if(QueryIncludeNode(rootNode,nodeNames[NODE_SETTINGS]))
			BuildDeviceInfoLeaf(rootNode,nodeNames[NODE_SETTINGS]);

		if(QueryIncludeNode(rootNode,nodeNames[NODE_DEPLOYMENTS]))
			BuildDeviceInfoLeaf(rootNode,nodeNames[NODE_DEPLOYMENTS]);
		return(true);
		}

	public override bool Render()
	{
		DeviceInfoNode engineNode;
		if((engineNode=GetDeviceInfoNode(nodeNames[NODE_ENGINE]))!=null)
			{
			DeviceInfoNode engineComponentNode;
			// Clearing the plugins list first stops plugins from a previous render from staying
			// next to those the callback adds again.
			if((engineComponentNode=engineNode.GetDeviceInfoNode(engineLeafNames[LEAF_ENGINE_PLUGINS]))!=null)
				engineComponentNode.DropChildren();
			}

		if(OnRenderWelronix!=null) OnRenderWelronix(this);

		return(true);
		}

	void BuildEngineInfo(string subNodes)
		{
		CompoundNode engineNode;

		engineNode = BuildCompoundNode(nodeNames[NODE_ENGINE]);
		engineNode.BuildDeviceInfoLeaf(subNodes,engineLeafNames[LEAF_ENGINE_CONTROLVERSION]);
		engineNode.BuildDeviceInfoLeaf(subNodes,engineLeafNames[LEAF_ENGINE_PATH]);
		engineNode.BuildDeviceInfoLeaf(subNodes,engineLeafNames[LEAF_ENGINE_VERSION]);
		engineNode.BuildDeviceInfoLeaf(subNodes,engineLeafNames[LEAF_ENGINE_SUPPORTS]);
		// The plugins node is a compound node rather than a leaf, so it can hold plugin entries.
		// It is created whenever the engine group is built, without checking the path.
		engineNode.BuildCompoundNode(engineLeafNames[LEAF_ENGINE_PLUGINS]);
		}

	public string EngineVersion
		{
		set { SetNodeLeafValue(nodeNames[NODE_ENGINE],engineLeafNames[LEAF_ENGINE_VERSION],value); }
		}
	public string EngineControlVersion
		{
		set { SetNodeLeafValue(nodeNames[NODE_ENGINE],engineLeafNames[LEAF_ENGINE_CONTROLVERSION],value); }
		}
	public string EnginePath
		{
		set { SetNodeLeafValue(nodeNames[NODE_ENGINE],engineLeafNames[LEAF_ENGINE_PATH],value); }
		}
	public DeviceSupport Supports
		{
		get
			{
			DeviceSupport myDevSupport= DeviceSupport.Unknown;
			string valueString;
			// A missing supports leaf gives DeviceSupport.Unknown. Enum.Parse accepts the numeric
			// text that the setter writes, for example "2".
			if((valueString=GetNodeLeafValue(nodeNames[NODE_ENGINE],engineLeafNames[LEAF_ENGINE_SUPPORTS]))!=null)
				myDevSupport = (DeviceSupport) Enum.Parse(typeof(DeviceSupport),valueString);
			return(myDevSupport);
			}
		// The value is stored as its integer form in text.
		set { SetNodeLeafValue(nodeNames[NODE_ENGINE],engineLeafNames[LEAF_ENGINE_SUPPORTS],Convert.ToString((int) value)); }
		}

	public string Settings
		{
		// Settings and Deployments store their strings through SetNodeLeafValueAsXml, unlike the
		// plain text setters used for the engine leaves.
		set { SetNodeLeafValueAsXml(nodeNames[NODE_SETTINGS],value); }
		}

	public string Deployments
		{
		set { SetNodeLeafValueAsXml(nodeNames[NODE_DEPLOYMENTS],value); }
		}

	/// <summary>
	/// Adds nothing unless Build created both the engine group and its plugins list. Each call
	/// appends a "plugin" entry whose leaves are written in the order id, version, name,
	/// description, started, type and filename, with the type stored as its integer value.
	/// </summary>
	public void AddEnginePlugin(string id, string version, string name, string description, string filename, bool started, WelronixPluginType pluginType)
		{
		DeviceInfoNode engineNode;
		if((engineNode=GetDeviceInfoNode(nodeNames[NODE_ENGINE]))!=null)
			{
			DeviceInfoNode engineComponentNode;
			if((engineComponentNode=engineNode.GetDeviceInfoNode(engineLeafNames[LEAF_ENGINE_PLUGINS]))!=null)
				{
				DeviceInfoNode pluginNode = engineComponentNode.AppendChild(new CompoundNode("plugin"));
				DeviceInfoLeaf pluginNodeLeaf = new DeviceInfoLeaf("id");
				pluginNodeLeaf.SetValue(id);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("version");
				pluginNodeLeaf.SetValue(version);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("name");
				pluginNodeLeaf.SetValue(name);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("description");
				pluginNodeLeaf.SetValue(description);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("started");
				pluginNodeLeaf.SetValue(started);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("type");
				pluginNodeLeaf.SetValue((int) pluginType);
				pluginNode.AppendChild(pluginNodeLeaf);
				pluginNodeLeaf = new DeviceInfoLeaf("filename");
				pluginNodeLeaf.SetValue(filename);
				pluginNode.AppendChild(pluginNodeLeaf);
				}
			}
		}
	}
}
