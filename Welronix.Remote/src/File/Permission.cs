/*
 * Flag sets for file permissions: the kind of holder a permission applies to, the operations it
 * grants, and whether it is inherited.
 */
using System;

namespace Welronix.Remote.File
{
	[Flags]
    public enum FilePermissionType
	{
		Unknown		= 0,
		Everyone	= 0x00000001,
		User		= 0x00000002,
		UserGroup	= 0x00000008,
		Privilege	= 0x00000010,
        Role        = 0x00000020,
	}

	[Flags]
	public enum FilePermissionFlag
	{
		None	= 0x00000000,
		Read	= 0x00000001,
		Modify	= 0x00000002,
		Write	= 0x00000004,
		Delete	= 0x00000008,
		/// <summary>
		/// All is 0x0F, the OR of read, modify, write and delete.
		/// </summary>
		All		= Read | Modify | Write | Delete
	}

	[Flags]
	public enum FilePermissionOption
	{
		None	= 0x00000000,
		Inherit	= 0x00000001,
	}
}
