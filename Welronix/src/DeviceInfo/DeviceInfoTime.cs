/*
 * Provides the "time" section with local, bias and daylight leaves, built directly on this node
 * and filled by the attached callback during Render.
 */
using System;
using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
public class DeviceInfoTime : DeviceInfoNode, TimeRenderer
	{
	public delegate void RenderTime(TimeRenderer renderer);
	protected internal RenderTime OnRenderTime { get; set; }

	public string[]	timeLeafNames = new string[] {"local","bias","daylight"};
	public const int LEAF_TIME_LOCAL    = 0;
	public const int LEAF_TIME_BIAS     = 1;
	public const int LEAF_TIME_DAYLIGHT = 2;

	public DeviceInfoTime() :
	       base(DeviceInfoTime.NodeName, esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "time"; }
		}

	public override bool Build(string rootNode)
		{
		BuildDeviceInfoLeaf(rootNode,timeLeafNames[LEAF_TIME_LOCAL]);
		BuildDeviceInfoLeaf(rootNode,timeLeafNames[LEAF_TIME_BIAS]);
		BuildDeviceInfoLeaf(rootNode,timeLeafNames[LEAF_TIME_DAYLIGHT]);
		return(true);
		}

	public override bool Render()
		{
		if(OnRenderTime!=null)
			OnRenderTime(this);
		return(true);
		}

	public long LocalTime
		{
		// Stored through the long overload of SetLeafValue, as Bias is after its cast from int.
		set { SetLeafValue(timeLeafNames[LEAF_TIME_LOCAL],value); }
		}
	public int Bias
		{
		set { SetLeafValue(timeLeafNames[LEAF_TIME_BIAS],(long) value); }
		}
	public bool DayLightSaving
		{
		// Convert.ToString gives "True" or "False", so lower-casing stores "true" or "false".
		set { SetLeafValue(timeLeafNames[LEAF_TIME_DAYLIGHT],Convert.ToString(value).ToLower()); }
		}
	}
}
