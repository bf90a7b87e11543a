/*
 * Provides the "security" section, a flat set of leaves filled at render time by a callback that
 * receives this node through its SecurityRenderer interface. Build creates the leaves by name, and
 * the write-only properties store values into them. ModifyPasscodeStatus merges extra flag bits
 * into the stored passcode status instead of replacing it.
 */
using System;
using Welronix.Archive;
using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
public class DeviceInfoSecurity : DeviceInfoNode, SecurityRenderer
	{
	public delegate void RenderSecurity(SecurityRenderer renderer);
	protected internal RenderSecurity OnRenderSecurity { get; set; }

	/// <summary>
	/// The LEAF_SEC_* constants below index this array, so the order of the names must match those
	/// constants.
	/// </summary>
	public string[]	securityLeafNames = new string[] {"rooted","sideloadingapps","deviceadmin","encryption","passcodeminlength","passcodestatus","encryptionenabled"};
	public const int LEAF_SEC_ROOTED              = 0;
	public const int LEAF_SEC_SIDELOADINGAPPS     = 1;
	public const int LEAF_SEC_DEVICEADMIN         = 2;
	public const int LEAF_SEC_ENCRYPTION          = 3;
	public const int LEAF_SEC_PASSCODEMINLENGTH   = 4;
	public const int LEAF_SEC_PASSCODESTATUS      = 5;
	public const int LEAF_SEC_ENCRYPTIONENABLED    = 6;

	public DeviceInfoSecurity() :
		   base(DeviceInfoSecurity.NodeName, DeviceInfoNode.esNodeState.Other_Index)
		{
		}
	public static string NodeName
		{
		get { return "security"; }
		}

	/// <summary>
	/// Each leaf is offered the same path string, so whether a given leaf is created depends only
	/// on BuildDeviceInfoLeaf's handling of that path and name.
	/// </summary>
	public override bool Build(string rootNode)
		{
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_ROOTED]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_SIDELOADINGAPPS]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_DEVICEADMIN]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_ENCRYPTION]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_PASSCODEMINLENGTH]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_PASSCODESTATUS]);
		BuildDeviceInfoLeaf(rootNode,securityLeafNames[LEAF_SEC_ENCRYPTIONENABLED]);
		return(true);
		}

	/// <summary>
	/// With no callback attached, rendering still reports success and the leaves keep whatever
	/// values they already had.
	/// </summary>
	public override bool Render()
		{
		if(OnRenderSecurity!=null)
			OnRenderSecurity(this);
		return(true);
		}

	public bool Rooted
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_ROOTED],value); }
		}
	public bool SideLoadingApps
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_SIDELOADINGAPPS],value); }
		}
	public bool DeviceAdmin
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_DEVICEADMIN],value); }
		}
	public DeviceEncryption Encryption
		{
		// Enum values are stored as their numeric value, cast through long.
		set { SetLeafValue(securityLeafNames[LEAF_SEC_ENCRYPTION],(long) value); }
		}
	public bool EncryptionEnabled
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_ENCRYPTIONENABLED],value); }
		}
	public int PasscodeMinLength
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_PASSCODEMINLENGTH],(long) value); }
		}
	public PasscodeStatus PasscodeStatus
		{
		set { SetLeafValue(securityLeafNames[LEAF_SEC_PASSCODESTATUS],(long) value); }
		}
	/// <summary>
	/// Does nothing if the passcode status leaf was never built.
	/// </summary>
	public void ModifyPasscodeStatus(PasscodeStatus passcodeStatus)
		{
		DeviceInfoLeaf devicePasscodeStatus;

		if((devicePasscodeStatus=(FindNode(securityLeafNames[LEAF_SEC_PASSCODESTATUS],NodeType.Any,true) as DeviceInfoLeaf))!=null)
			{
			int currentPasscodeStatus = 0;
			string nodeValue = devicePasscodeStatus.GetValue();
			// An empty stored value counts as zero, and TryParse is never called for it. A value
			// that isn't an integer leaves the leaf unchanged. For example, stored "1" combined
			// with a status whose value is 4 becomes 5.
			if((String.IsNullOrEmpty(nodeValue)==true) || (Int32.TryParse(nodeValue,out currentPasscodeStatus)))
				{
				PasscodeStatus currentStatus = (PasscodeStatus) currentPasscodeStatus;
				currentStatus |= passcodeStatus;
				devicePasscodeStatus.SetValue((int) currentStatus);
				}
			}
		}
	}
}
