using System.Linq;
using Galnelor.ValneLix.AuthorizationModule;
using Galnelor.ValneLix.AuthorizationModule.ItemAuthorization;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class GroupTests
    {
        /// <summary>Groups Helpdesk and Contractors, and Staff with Helpdesk as a member and Contractors as a non-member.</summary>
        internal static void CreateStaff()
        {
            new Group { Name = "Helpdesk" }.CreateOrUpdate(null, false, true);
            new Group { Name = "Contractors" }.CreateOrUpdate(null, false, true);
            var staff = new Group { Name = "Staff" };
            staff.Members.Add(new Member("Helpdesk"));
            staff.Members.Add(new Member("Contractors", null, Member.eAccessType.Deny));
            staff.CreateOrUpdate(null, false, true);
        }

        [Fact]
        public void KeepsMembersAndNonMembersThroughRenameAndDelete()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    GroupTests.CreateStaff();

                    Group read = Group.GetGroup("staff");
                    string members = string.Join(",", read.Members.Select(m => m.AccountName + ":" + m.Access));
                    string duplicate = "";
                    try
                    {
                        read.CreateOrUpdate(null, false, true);
                    }
                    catch (GroupExistsException e)
                    {
                        duplicate = e.Message;
                    }
                    string sameName = "";
                    try
                    {
                        new Group { Name = "Staff" }.CreateOrUpdate(null, false, true);
                    }
                    catch (GroupExistsException e)
                    {
                        sameName = e.Message;
                    }
                    read.Name = "All staff";
                    read.CreateOrUpdate();
                    string parents = string.Join(",", Group.GetRolesForGroup("Helpdesk").Item1);
                    Group.GetGroup("All staff").Delete();
                    return new[] { members, duplicate, sameName, parents, string.Join(",", Group.GetExistingGroupNames()) };
                });

                Assert.Equal(new[] { "Contractors:Deny,Helpdesk:Allow", "Group with the name 'Staff' already exists.",
                    "Group with the name 'Staff' already exists.",
                    "All staff", "Contractors,Helpdesk" }, seen);
            }
        }
    }
}
