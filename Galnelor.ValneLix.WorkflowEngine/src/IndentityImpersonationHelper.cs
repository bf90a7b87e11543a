using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Galnelor.ValneLix.WorkflowEngine
{
    /// <summary>
    /// Lets a process started under another account use the service's window station and desktop.
    /// </summary>
    public static class IndentityImpersonationHelper
    {
        private const int WindowStationAllAccess = 0x000F037F;
        private const int DesktopAllAccess = 0x000F01FF;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetProcessWindowStation();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetThreadDesktop(int threadId);

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        /// <summary>
        /// Grants the user full access to the process's window station and the thread's desktop. Only
        /// Windows has them: elsewhere (Mono) nothing is done, as a started process keeps the service's user.
        /// </summary>
        public static void GrantAccessToWindowStationAndDesktop(string userName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            Grant(GetProcessWindowStation(), WindowStationAllAccess, userName);
            Grant(GetThreadDesktop(GetCurrentThreadId()), DesktopAllAccess, userName);
        }

        private static void Grant(IntPtr handle, int accessMask, string userName)
        {
            var windowHandle = new WindowObjectHandle(handle);
            var security = new WindowObjectSecurity(windowHandle);
            security.Allow(new NTAccount(userName), accessMask);
            security.Persist(windowHandle);
        }

        /// <summary>A window station or desktop handle; it is not closed here.</summary>
        private sealed class WindowObjectHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public WindowObjectHandle(IntPtr handle) : base(false)
            {
                SetHandle(handle);
            }

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        /// <summary>The access control list of a window station or desktop.</summary>
        private sealed class WindowObjectSecurity : NativeObjectSecurity
        {
            public WindowObjectSecurity(SafeHandle handle)
                : base(false, ResourceType.WindowObject, handle, AccessControlSections.Access)
            {
            }

            public void Allow(IdentityReference identity, int accessMask)
            {
                AddAccessRule(AccessRuleFactory(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            }

            public void Persist(SafeHandle handle)
            {
                Persist(handle, AccessControlSections.Access);
            }

            public override Type AccessRightType
            {
                get { return typeof(int); }
            }

            public override Type AccessRuleType
            {
                get { return typeof(AccessRule); }
            }

            public override Type AuditRuleType
            {
                get { return typeof(AuditRule); }
            }

            public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
                InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            {
                return new WindowObjectAccessRule(identityReference, accessMask, type);
            }

            public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
                InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
            {
                throw new NotSupportedException();
            }
        }

        private sealed class WindowObjectAccessRule : AccessRule
        {
            public WindowObjectAccessRule(IdentityReference identity, int accessMask, AccessControlType type)
                : base(identity, accessMask, false, InheritanceFlags.None, PropagationFlags.None, type)
            {
            }
        }
    }
}
