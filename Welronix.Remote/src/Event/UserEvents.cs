/*
 * Bit-flag user event kinds for users, roles, privileges and user groups, with one bit each from
 * 0x01 up to 0x1000.
 */
using System;
using Welronix.Common;

namespace Welronix.Remote.Event
{
	[Flags]
	public enum UserEvents
	{
		Unknown						 = 0,
		UserAdded					 = 0x00000001,
		UserRemoved					 = 0x00000002,
        UserCreated                  = 0x00000004,
        UserDeleted                  = 0x00000008,
        UserModified                 = 0x00000010,
        UserRoleCreated              = 0x00000020,
        UserRoleDeleted              = 0x00000040,
        UserRoleModified             = 0x00000080,
        /// <summary>
        /// Privileges have only created and deleted kinds; there is no bit for a privilege being
        /// modified.
        /// </summary>
        UserPrivilegeCreated         = 0x00000100,
        UserPrivilegeDeleted         = 0x00000200,
        UserGroupAdded               = 0x00000400,
        UserGroupRemoved             = 0x00000800,
        UserGroupModified            = 0x00001000,
	}
}
