using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Welronix.Util.Native;
using System.Security.Principal;
using Welronix.Log;

namespace Welronix.Util
{
    public class ImpersonateUtil
    {
        public LogonType LogonType1 { get; set; } = LogonType.LOGON32_LOGON_INTERACTIVE;
        public WindowsImpersonationContext ImpersonationContext { get; set; }
        public String DomainAndUsername { get; set; }
        public String ImpersonateUsername { get; set; }
        public String ImpersonatePassword { get; set; }
        public String ImpersonateDomain { get; set; }
        public LogonProvider Provider { get; set; }
        private IntPtr _userToken = IntPtr.Zero;

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        public ImpersonateUtil(BuiltinUser builtinUser, LogonType lt)
        {
            WellKnownSidType wnst;
            if (builtinUser == BuiltinUser.System)
            {
                wnst = WellKnownSidType.LocalSystemSid;
            }
            else if (builtinUser == BuiltinUser.LocalService)
            {
                wnst = WellKnownSidType.LocalServiceSid;
            }
            else if (builtinUser == BuiltinUser.NetworkService)
            {
                wnst = WellKnownSidType.NetworkServiceSid;
            }
            else
            {
                throw new Exception("Unknown SID");
            }
            String username = new SecurityIdentifier(wnst,null).Translate(typeof(NTAccount)).ToString();
            Initialize(username, String.Empty, lt);
        }

        public ImpersonateUtil(String domainAndUser, String password, LogonType lt)
        {
            Initialize(domainAndUser, password, lt);
        }

        private void Initialize(String domainAndUser, String password, LogonType lt)
        {
            this.DomainAndUsername = domainAndUser;
            String realUsername;
            String realDomain;
            String[] userParts = domainAndUser.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            //user has a domain
            if (userParts.Length == 2)
            {
                realDomain = userParts[0];
                realUsername = userParts[1];
            }
            else
            {
                //users with an UPN domain don't need a domain to authenticate
                realDomain = "";
                realUsername = domainAndUser;
            }
            Initialize(realUsername, password, realDomain, lt);
        }

        private void Initialize(String username, String password, String domain, LogonType lt)
        {
            this.ImpersonateUsername = username;
            this.ImpersonateDomain = domain;
            this.ImpersonatePassword = password;
            this.LogonType1 = lt;
            this.Provider = LogonProvider.LOGON32_PROVIDER_DEFAULT;
            this.ImpersonationContext = null;
        }

        public bool BeginImpersonation(Logger log, out String error)
        {
            EndImpersonation(log);

            log?.Info("ImpersonateUtil.BeginImpersonation", "Impersonating, NewUser=" + StringUtil.NotNull(ImpersonateDomain) + "\\" + ImpersonateUsername + " CurrentUser=" + WindowsIdentity.GetCurrent().Name);
            if (LogonUser(ImpersonateUsername, ImpersonateDomain, ImpersonatePassword, (int)LogonType1, (int)Provider, ref _userToken))
            {
                this.ImpersonationContext = new WindowsIdentity(_userToken).Impersonate();
                error = null;
                return true;
            }

            int err;
            try
            {
                err = Marshal.GetLastWin32Error();
            }
            catch (Exception)
            {
                err = 0;
            }

            switch(err)
            {
                case (int) Win32ErrorCode.FailedLogon:
                    error = $"Auth failed: Incorrect username or password ({err})";
                    break;
                case (int)Win32ErrorCode.UserLacksLogonRight:
                    error = $"Auth failed: User lacks required permission(s) on this computer ({err})";
                    break;
                default:
                    error = $"Auth failed: {new Win32Exception(err).Message} ({err})";
                    break;
            }
            log?.Error("ImpersonateUtil.BeginImpersonation", error);
            return false;
        }

        public void EndImpersonation(Logger log)
        {
            if (ImpersonationContext != null)
            {
                log?.Info("ImpersonateUtil.EndImpersonation", "Ending impersonation, ImpersonatedUser=" + WindowsIdentity.GetCurrent().Name);
                try
                {
                    ImpersonationContext.Undo();
                }
                finally
                {
                    ImpersonationContext.Dispose();
                    ImpersonationContext = null;
                }
            }
        }
    }
}
