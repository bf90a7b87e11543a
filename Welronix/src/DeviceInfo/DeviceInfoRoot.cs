/*
 * Keeps the top "device" node, builds its fixed set of section children from a path string, and
 * stamps render time and serialises the whole tree to XML. Build matches the first path element
 * against this node's own name, then gives each section the path with two elements removed. Render
 * and ScheduledRender share the delivery flag and the elapsed value. While a scheduled render
 * runs, GetElapsedSinceLastSchedule returns the value passed in. At any other time it returns
 * 0xFFFFFFFF.
 */
using System;
using System.Text;
using Welronix.Archive;
using Welronix.Common;

namespace Welronix.DeviceInfo
{
public class DeviceInfoRoot : DeviceInfoNode
	{
	/// <summary>
	/// Set by RequestDelivery and cleared at the start of every ScheduledRender, so a request made
	/// during a render survives until the next scheduled one.
	/// </summary>
	bool deliveryRequested;
	bool loggingStarted;

	/// <summary>
	/// Holds 0xFFFFFFFF except while ScheduledRender is running Render, when it holds that call's
	/// timeElapsed argument.
	/// </summary>
	long elapsedSchedule = 0xFFFFFFFF;

	protected internal DeviceInfoRoot() :
	       base("device", esNodeState.Other_Index)
		{
		}
	public long GetElapsedSinceLastSchedule()
		{
		return (elapsedSchedule);
		}
	public void RequestDelivery()
		{
		deliveryRequested = true;
		}
	public bool IsDeliveryRequested
		{
		get { return (deliveryRequested); }
		}
	public bool LoggingStarted
		{
		get { return (loggingStarted); }
		set { loggingStarted = value; }
		}

	/// <summary>
	/// Drops every child section at once; a later Build call recreates each section it selects,
	/// because GetDeviceInfoNode then finds nothing to reuse.
	/// </summary>
	public void Clear()
		{
		childNodes = null;
		}


	public override bool Build(string rootNode)
		{
		DeviceInfoNode childNode = null;

		// if aimed explicitly at another node..
		string firstNode = DeviceInfoNode.RootNodeFromPath(rootNode);
		// A null first element means no node was named, so the build goes ahead; only a different
		// name, compared ignoring case, makes the call return false and build nothing.
		if((firstNode!=null) && (firstNode.Equals(name,StringComparison.InvariantCultureIgnoreCase)==false))
			{
			return(false);
			}

		// skip our 'device' node to get started
		string subNodes = DeviceInfoNode.StripRootNodeFromPath(rootNode);
		// subNodes still starts with the section name tested by QueryIncludeNode, while
		// subSubNodes drops that element too and is what each section's own Build receives.
		string subSubNodes = DeviceInfoNode.StripRootNodeFromPath(subNodes);

		if(QueryIncludeNode(subNodes,DeviceInfoSystem.NodeName))
			{
			// Reusing an existing section keeps repeated Build calls from adding duplicate
			// children; only a missing section is appended.
			if((childNode=GetDeviceInfoNode(DeviceInfoSystem.NodeName))==null)
				childNode = AppendChild(new DeviceInfoSystem());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoApplications.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoApplications.NodeName))==null)
				childNode = AppendChild(new DeviceInfoApplications());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoCertificates.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoCertificates.NodeName))==null)
				childNode = AppendChild(new DeviceInfoCertificates());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoProfiles.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoProfiles.NodeName))==null)
				childNode = AppendChild(new DeviceInfoProfiles());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoRestrictions.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoRestrictions.NodeName))==null)
				childNode = AppendChild(new DeviceInfoRestrictions());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoStorage.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoStorage.NodeName))==null)
				childNode = AppendChild(new DeviceInfoStorage());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoWelronix.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoWelronix.NodeName))==null)
				childNode = AppendChild(new DeviceInfoWelronix());
			childNode.Build(subSubNodes);
			}
		if(QueryIncludeNode(subNodes,DeviceInfoState.NodeName))
			{
			if((childNode=GetDeviceInfoNode(DeviceInfoState.NodeName))==null)
				childNode = AppendChild(new DeviceInfoState());
			childNode.Build(subSubNodes);
			}

		return(true);
		}

	public override bool Render()
		{
		bool flag = base.Render();

		// The timestamp is taken only when the base render succeeds, so a failed render leaves the
		// previous render time in place.
		if(flag==true)
			rendered = DateTime.Now.Ticks;
		return(flag);
		}

	public override string ToXml(long refTime)
		{
		if(IsRendered==true)
			{
			StringBuilder xmlString = new StringBuilder();

			// A refTime of zero means "now"; the same refTime is then passed to every child, so
			// the whole document shares one reference time.
			if(refTime==0)
				refTime = DateTime.Now.Ticks;
			// The rendered attribute is the reference time, taken from DateTime ticks and
			// converted to a Windows file time.
			xmlString.Append(OpenXmlNode(name,"rendered=\""+Convert.ToString(new DateTime(refTime).ToFileTime())+"\"",false));
			for(ArchiveNode childNode=childNodes; childNode!=null; childNode=childNode.NextNode)
				xmlString.Append(((DeviceInfoNode)childNode).ToXml(refTime));
			return(xmlString.Append(CloseXmlNode(name)).ToString());
			}
		return(base.ToXml(refTime));
		}

	public bool ScheduledRender(long timeElapsed)
		{
		elapsedSchedule = timeElapsed;
		deliveryRequested = false;
		// The elapsed value is valid only during this Render call and is reset straight
		// afterwards, whether or not Render succeeds.
		bool success = Render();
		elapsedSchedule = 0xFFFFFFFF;
		return(success);
		}
	}
}
