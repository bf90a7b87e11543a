using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Galnelor.ValneLix.Domain.ActiveDirectory;
using Welronix.Util;
using Xunit;

namespace GalnelorValneLix.Tests.ActiveDirectory
{
    /// <summary>The domain model's AD classes against the stand-in directory and its test data (stubs/ldap/directory.ldif).</summary>
    [Collection(StandInDirectory.Collection)]
    public class ActiveDirectoryTests
    {
        private const string Anna = "CN=Anna Berg,CN=Users,DC=corp,DC=example";
        private readonly StandInDirectory _directory;

        public ActiveDirectoryTests(StandInDirectory directory)
        {
            _directory = directory;
        }

        private static string[] Names(ADObject[] objects)
        {
            return objects.Select(o => o.cn).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void FindsOneUserBySamAccountNameDnUpnOrDomainName()
        {
            foreach (string id in new[] { "anbe01", Anna, "LDAP://" + Anna, "anna.berg@corp.example", "CORP\\ANBE01" })
            {
                var user = new ADUser(id);
                Assert.Equal(Anna, user.distinguishedName);
                Assert.Equal("Anna Berg (ANBE01)", user.ToString());
                Assert.Equal(new DateTime(2021, 3, 4, 8, 15, 0), user.whenCreated);
                Assert.Equal(new[] { "Sales", "APP_Sales_O" }, user.GetMemberOf_CommonName());
            }
            Assert.Contains("No users was found", Assert.Throws<Exception>(() => new ADUser("nobody")).Message);
            Assert.Contains("More than one", Assert.Throws<Exception>(() => new ADContact("Support Desk")).Message);
            // The Is checks answer false where the constructors throw.
            Assert.Equal(new[] { true, false, true, false, true, false }, new[] { ADUser.IsUser("anbe01"), ADUser.IsUser("nobody"),
                ADContact.IsContact("Eva Lund"), ADContact.IsContact("Support Desk"), ADComputer.IsComputer("PC1"), ADComputer.IsComputer("PC9") });
        }

        [Fact]
        public void SearchesUsersByWordsByFilterAndByIds()
        {
            Assert.Equal(new[] { "Anders Bell", "Anna Berg" }, Names(ADUser.GetMatching("an* be")));
            Assert.Equal(new[] { "Anna Berg" }, Names(ADUser.GetMatching("ber")));
            Assert.Equal(new[] { "Anders Bell", "Anna Berg" }, Names(ADUser.GetUsersFromFilter("(department=Sales)")));
            Assert.Equal(new[] { "Anders Bell", "Anna Berg", "Carl Dahl (ext)" },
                Names(ADUser.GetUsers(new[] { "CORP\\anbe02", "carl.dahl@corp.example", Anna })));
        }

        [Fact]
        public void ReadsGroupsAndAccountStateAndPicksTheNextFreeUserName()
        {
            Assert.Equal(new[] { "APP_Sales_O", "Sales" }, Names(new ADUser("ANBE01").GetMemberOf()));
            Assert.Equal(new[] { "Sales" }, Names(new ADUser("CADA01").GetMemberOf()));
            var states = new[] { "ANBE01", "anbe02", "CADA01" }.Select(id => new ADUser(id)).Select(u => (u.GetIsAccountDisabled(), u.GetIsLockedOut()));
            Assert.Equal(new[] { (false, false), (true, false), (false, true) }, states);
            var anna = new ADUser("ANBE01");
            anna.SetIsAccountDisabled(true);
            anna.SetIsLockedOut(true);
            Assert.Equal((true, true), (anna.GetIsAccountDisabled(), anna.GetIsLockedOut()));
            anna.SetIsAccountDisabled(false);
            anna.SetIsLockedOut(false);
            Assert.Equal((false, false, "512"), (anna.GetIsAccountDisabled(), anna.GetIsLockedOut(), anna.userAccountControl));
            // Only the enabled account signs in with its right password; disabled (514) and locked (528) are refused.
            Assert.Equal(new[] { true, false, false }, new[] { "ANBE01:Anna-Secret1", "anbe02:Anders-Secret2", "CADA01:Carl-Secret3" }
                .Select(login => WinAuthUtil.Authenticate("CORP\\" + login.Split(':')[0], login.Split(':')[1])));
            Assert.Equal("ANBE03", ADUser.GetUniqeUserName("Anna", "Berg", false));
            Assert.Equal("EXANBE01", ADUser.GetUniqeUserName("Anna", "Berg", true));
        }

        [Fact]
        public void GroupsListTheirMembersTheirGroupsAndTheirOwners()
        {
            var sales = new ADGroup("CN=Sales,OU=Groups,DC=corp,DC=example");
            Assert.Equal(Anna, sales.managedBy);
            Assert.Equal(new[] { "ADUser Anna Berg", "ADUser Anders Bell", "ADUser Carl Dahl (ext)", "ADGroup Sales_Leads", "ADContact Eva Lund", "ADComputer PC1" },
                sales.GetMembers().Select(m => m.GetType().Name + " " + m.cn));
            Assert.Equal(new[] { "APP_Sales_O", "Sales" }, Names(new ADGroup("Sales_Leads").GetMemberOf()));
            Assert.Equal(new[] { "APP_Sales_O", "Sales", "Sales_Leads" }, Names(ADGroup.GetMatching("sales")));
            // APP_Sales_RW_O does not exist, so the owners are those of APP_Sales_O (one of its groups is empty).
            Assert.Equal(new[] { "Anders Bell", "Anna Berg" }, Names(ADGroup.GetOwnersOfGroup("APP_Sales_RW")));
            Assert.Contains("No group was found", Assert.Throws<Exception>(() => new ADGroup("Nobody")).Message);
            Assert.Equal(new[] { "Anders Bell" }, new ADGroup("CORP\\Help Desk").GetMembers().Select(m => m.cn));
        }

        [Fact]
        public void FindsComputersAndContactsByIdAndFilter()
        {
            var pc = new ADComputer("PC1");
            Assert.Equal("PC1 (Front desk)", pc.ToString());
            Assert.Equal("Windows 10 Enterprise", pc.operatingSystem);
            Assert.Equal("SRV1", new ADComputer("SRV1$").cn);
            Assert.Equal(new[] { "SRV1" }, Names(ADComputer.GetMatching("file")));
            string servers = "127.0.0.1:" + _directory.Port + "/OU=Servers,OU=Computers,DC=corp,DC=example";
            Assert.Equal(new[] { "SRV1" }, Names(ADComputer.GetComputersFromFilter("(operatingSystem=Windows*)", servers)));
            Assert.Contains("No computer was found", Assert.Throws<Exception>(() => new ADComputer("PC9")).Message);

            Assert.Equal("Lund, Eva, Eva Lund (Partner)", new ADContact("Eva Lund").ToString());
            Assert.Equal(new[] { "eva.lund@partner.example", "support@other.example" },
                ADContact.GetContacts(new[] { "Eva Lund", "CN=Support Desk,OU=External,DC=corp,DC=example" }).Select(c => c.mail));
            Assert.Equal(2, ADContact.GetContactsFromFilter("(mail=support@*)").Length);

            var formatter = new BinaryFormatter();
            foreach (ADObject entry in new ADObject[] { new ADUser("ANBE01"), pc, new ADContact("Eva Lund") })
            {
                var stream = new MemoryStream();
                formatter.Serialize(stream, entry);
                stream.Position = 0;
                Assert.Equal(entry.ToString(), formatter.Deserialize(stream).ToString());
            }
        }

        [Fact]
        public void ReadsPropertiesThroughSearchesAndPrincipals()
        {
            SearchResult result = ADUtils.SearchActiveDirectory(SearchScope.Subtree, "(sAMAccountName=anbe01)", "mail;department").Single();
            Assert.Equal("anna.berg@corp.example", result.Properties["mail"][0]);
            Assert.Equal("CN=Anders Bell,CN=Users,DC=corp,DC=example", ADObject.GetDNfromSAMAccountName("anbe02"));
            using (var context = new PrincipalContext(ContextType.Domain, "CORP"))
            {
                UserPrincipal user = UserPrincipal.FindByIdentity(context, "CORP\\anbe01");
                Assert.Equal("Sales", ADUtils.GetPropertyFromUserPrincipal(user, "department"));
                Assert.Equal("", ADUtils.GetPropertyFromUserPrincipal(user, "title"));
            }
        }
    }
}
