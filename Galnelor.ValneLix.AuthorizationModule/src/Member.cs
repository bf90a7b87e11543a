/*
 * Holds one entry of a role's member list: an account or application group name, a display name,
 * and whether access is allowed, denied or allowed with delegation. It is filled in one of three
 * ways. It can be given directly, or it can be read from an AzMan authorization or from an AzMan
 * application group member. In the last two cases the SID is turned back into a name, through the
 * application's groups for application-defined SIDs and through AuthorizationUtilities for LDAP or
 * local SIDs. Role builds these from stored authorizations and turns them back into authorizations
 * when it saves.
 */
using Galnelor.ValneLix.AuthorizationModule;
using NetSqlAzMan.Interfaces;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace Galnelor.ValneLix.AuthorizationModule
{
    public class Member
    {
        public enum eAccessType { Allow, Deny, AllowWithDelegation }

        /// <summary>
        /// Empty names and Allow access, so a new member never has null names.
        /// </summary>
        public Member()
        {
            this.AccountName = string.Empty;
            this.DisplayName = string.Empty;
            Access = eAccessType.Allow;
        }

        /// <summary>
        /// When no display name is given, the account name is shown instead.
        /// </summary>
        public Member(string _accountname, string _displayName = null, eAccessType _access = eAccessType.Allow)
        {
            this.AccountName = _accountname;
            this.Access = _access;
            if (_displayName == null)
                this.DisplayName = _accountname;
            else
                this.DisplayName = _displayName;
        }

        public Member(IAzManAuthorization _auth, IAzManApplication app)
        {
            // Neutral is mapped to Deny as well, so this type carries only the three states of
            // eAccessType.
            switch (_auth.AuthorizationType)
            {
                case AuthorizationType.AllowWithDelegation:
                    this.Access = eAccessType.AllowWithDelegation;
                    break;
                case AuthorizationType.Allow:
                    this.Access = eAccessType.Allow;
                    break;
                case AuthorizationType.Neutral:
                case AuthorizationType.Deny:
                    this.Access = eAccessType.Deny;
                    break;
            }

            switch (_auth.SidWhereDefined)
            {
                case WhereDefined.Application:
                    // For an application group the SID is resolved through the application, and
                    // the group name fills both AccountName and DisplayName.
                    IAzManApplicationGroup group = app.GetApplicationGroup(_auth.SID);
                    this.DisplayName = group.Name;
                    this.AccountName = group.Name;
                    break;
                case WhereDefined.LDAP:
                case WhereDefined.Local:
                    // LDAP and local SIDs are resolved to an account name by
                    // AuthorizationUtilities; a SID that no longer maps can throw here, and
                    // Role.UpdateInternalMemberList catches IdentityNotMappedException.
                    this.AccountName = AuthorizationUtilities.GetAccountNameFromSID(_auth.SID.StringValue);
                    switch ("AccountName".ToLower())
                    {
                        case "upn":
                            this.DisplayName = AuthorizationUtilities.GetUPNFromSID(_auth.SID.StringValue);
                            break;
                        default:
                            this.DisplayName = AccountName;
                            break;
                    }
                    //if "SAM" or no result when attempting to find UPN
                    if (string.IsNullOrEmpty(this.DisplayName))
                    {
                        // Keeps DisplayName non-empty whenever an account name was resolved. Any
                        // WhereDefined value not listed in the switch leaves both names null.
                        this.DisplayName = this.AccountName;
                    }
                    break;
            }
        }


        public Member(IAzManApplicationGroupMember _member, IAzManApplication app)
        {
            // Group membership has no delegation, so IsMember maps only to Allow or Deny.
            if (_member.IsMember)
                this.Access = eAccessType.Allow;
            else
                this.Access = eAccessType.Deny;
            // Names are resolved the same way as in the authorization constructor above.
            switch (_member.WhereDefined)
            {
                case WhereDefined.Application:
                    IAzManApplicationGroup group = app.GetApplicationGroup(_member.SID);
                    this.DisplayName = group.Name;
                    this.AccountName = group.Name;
                    break;
                case WhereDefined.LDAP:
                case WhereDefined.Local:
                    this.AccountName = AuthorizationUtilities.GetAccountNameFromSID(_member.SID.StringValue);
                    switch ("AccountName".ToLower())
                    {
                        case "upn":
                            this.DisplayName = AuthorizationUtilities.GetUPNFromSID(_member.SID.StringValue);
                            break;
                        default:
                            this.DisplayName = AccountName;
                            break;
                    }
                    //if "SAM" or no result when attempting to find UPN
                    if (string.IsNullOrEmpty(this.DisplayName))
                    {
                        this.DisplayName = this.AccountName;
                    }
                    break;
            }
        }

        public string AccountName { get; set; }
        /// <summary>
        /// Only this assembly can set the display name; other code sees it as read-only.
        /// </summary>
        public string DisplayName { get; internal set; }
        public eAccessType Access { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
