using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Galnelor.ValneLix.AuthorizationModule;
using Galnelor.ValneLix.AuthorizationModule.Caching;
using NetSqlAzMan.Cache;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class AuthorizationCacheProviderTests
    {
        [Fact]
        public void ClearsAndRebuildsWhenTheDatabaseTimeStampChanges()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    AuthorizationCacheProvider cache = AuthorizationCacheProvider.Instance;
                    WindowsIdentity me = WindowsIdentity.GetCurrent();
                    Func<string> items = () => string.Join(",", cache.AzmanStorageCache.GetAuthorizedItems("AlvotoStore", "AlvotoApplication",
                        me.GetUserBinarySSid(), me.GetGroupsBinarySSid(), DateTime.Now, null).Select(i => i.Name));
                    cache.AddItem("entry", "kept");
                    Role.Create(0, "page_new.aspx");
                    string before = cache.GetItem("entry") + "|" + items();
                    // The read time stamp is kept for 10 seconds; removing it stands for their end.
                    cache.RemoveItem("AZMANDBUPDATETIMESTAMP");
                    return new[] { before, cache.GetItem("entry") + "|" + items() };
                });

                Assert.Equal(new[] { "kept|", "|page_new.aspx" }, seen);
            }
        }
    }
}
