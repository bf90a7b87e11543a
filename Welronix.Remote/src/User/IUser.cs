/*
 * User contracts: status flags, a user with roles, privileges and devices, user roles, standard
 * role and privilege names, authentication kinds, and a base with a name and load state.
 */
using System;
using Welronix.Remote.File;

namespace Welronix.Remote.User
{
    [Flags]
    public enum UserStatus
    {
        None			= 0x00000000,
        Virtual			= 0x00000001,	
        Mailbox			= 0x00000002,
        ActiveSyncBlock	= 0x00000004,
        Discovered		= 0x00000008
    }

    public interface IUser : IDirectoryNode, Welronix.Xml.IXmlReadWrite, ICloneable
    {
        string Id { get; }
        UserStatus Status { get; }
        string Name { get; }
        string RealName { get; }
        string[] Roles { get; set; }
        string[] Privileges { get; set; }
        string[] RolePrivileges { get; }
        string[] Devices { get; }
        string Description { get; }
        string Email { get; set; }
        string Phonenumber { get; }
        string PwdUtf8Md5 { get; }

        /// <summary>
        /// Privileges and roles can be checked either by the standard enum or by a name string.
        /// </summary>
        bool HasPrivilege(StdPrivileges p);
        bool HasPrivilege(string privilege);
        bool HasRole(StdRoles r);
        bool HasRole(string role);
    }

    public interface IUserRole
    {
        string Id { get; }
        string Name { get; }

        bool HasPrivilege(string privilege);
    }

    /// <summary>
    /// Roles are numbered by position from administrator at 0 to servicedesk at 5, so inserting a
    /// member shifts every value after it.
    /// </summary>
    public enum StdRoles {
        administrator = 0,
        domainadmin,
        manager,
        user,
        service,
        servicedesk
    }

    public enum StdPrivileges
    {
        /// <summary>
        /// Privileges run from superuser at 0 to servicedesk at 18 in declared order.
        /// </summary>
        superuser = 0,
        service,
        domain,
        user,
        relay,
        restart,
        viewlog,
        login,
        nodcnotify,
        proxy,
        location,
        remote,
        files,
        systemfiles,
        deploy,
        notification_mail,
        system,
        device,
        servicedesk
    }

    public enum UserAuth {
        /// <summary>
        /// any is 3, which equals password | certificate numerically, though the enum has no Flags
        /// attribute.
        /// </summary>
        none = 0,
        password,
        certificate,
        any
    }

    public interface IUserBase {
        string Name { get; }
        LoadState LoadState { get; set; }
    }
}
