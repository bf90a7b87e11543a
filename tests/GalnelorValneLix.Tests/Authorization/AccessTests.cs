using System;
using System.Linq;
using System.Security.Principal;
using Galnelor.ValneLix.AuthorizationModule;
using NetSqlAzMan.Interfaces;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class AccessTests
    {
        /// <summary>
        /// Groups and roles are made through the authorization module. Directory members and role grants are written to the store:
        /// under Mono account names do not translate to SIDs, and Role.CreateOrUpdate with members stops at
        /// WindowsIdentity.GetCurrent().User (the owner SID), which Mono does not implement.
        /// </summary>
        [Fact]
        public void AllowAndDenyDecideAccess()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    GroupTests.CreateStaff();
                    Role.Create(0, "page_tickets.aspx");
                    Role.Create(0, "page_reports.aspx");
                    using (IAzManStorage storage = Sandbox.Storage())
                    {
                        IAzManApplication app = Sandbox.Application(storage);
                        app.GetApplicationGroup("Helpdesk").CreateApplicationGroupMember(Sandbox.StaffSid, WhereDefined.LDAP, true);
                        app.GetApplicationGroup("Helpdesk").CreateApplicationGroupMember(Sandbox.NobodySid, WhereDefined.LDAP, true);
                        app.GetApplicationGroup("Contractors").CreateApplicationGroupMember(Sandbox.NobodySid, WhereDefined.LDAP, true);
                        Func<string, IAzManSid> sid = name => app.GetApplicationGroup(name).SID;
                        app.Items["page_tickets.aspx"].CreateAuthorization(null, WhereDefined.LDAP, sid("Staff"), WhereDefined.Application, AuthorizationType.Allow, null, null);
                        app.Items["page_reports.aspx"].CreateAuthorization(null, WhereDefined.LDAP, sid("Helpdesk"), WhereDefined.Application, AuthorizationType.AllowWithDelegation, null, null);
                        app.Items["page_reports.aspx"].CreateAuthorization(null, WhereDefined.LDAP, sid("Contractors"), WhereDefined.Application, AuthorizationType.Deny, null, null);
                    }
                    Role tickets = Role.GetRole("page_tickets.aspx");
                    tickets.Members.Add(new Member("Contractors"));
                    string stopped = Record(tickets.CreateOrUpdate);
                    Func<Role, string> members = r => string.Join(",", r.Members.Select(m => m.AccountName + ":" + m.Access));
                    WindowsIdentity me = WindowsIdentity.GetCurrent(), nobody = new WindowsIdentity("nobody");
                    return new[] { members(Role.GetRole("page_tickets.aspx")), members(Role.GetRole("page_reports.aspx")), stopped,
                        string.Join(",", new[] { "page_tickets.aspx", "page_reports.aspx", "page_missing.aspx" }.Select(p => me.IsInAlvotoRole(p))),
                        string.Join(",", new[] { "page_tickets.aspx", "page_reports.aspx" }.Select(p => AlvotoRoles.IsUserInRole(nobody, p))) };
                });

                Assert.Equal(new[] { "Staff:Allow", "Contractors:Deny,Helpdesk:AllowWithDelegation", "NotImplementedException",
                    "True,True,False", "False,False" }, seen);
            }
        }

        private static string Record(Action action)
        {
            try
            {
                action();
                return "";
            }
            catch (Exception e)
            {
                return e.GetType().Name;
            }
        }
    }
}
