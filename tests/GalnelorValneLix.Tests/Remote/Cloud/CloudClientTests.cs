using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using CloudServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Apple.Dep;
using Welronix.Remote.Apple.Vpp;
using Welronix.Remote.Google.AndroidEMM;
using Welronix.Remote.Google.AndroidEMM.Entitlements;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Remote.Microsoft.Store;
using Xunit;

namespace GalnelorValneLix.Tests.Remote.Cloud
{
    /// <summary>The cloud stand-in on free loopback ports; its self-signed certificate is trusted.</summary>
    public sealed class CloudFixture : IDisposable
    {
        private readonly RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;

        public CloudServer Server { get; private set; }

        public CloudFixture()
        {
            WebRequest.DefaultWebProxy = null;
            Server = new CloudServer(TestPaths.FreePort(), TestPaths.FreePort());
            Server.Start();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate.GetCertHashString() == Server.Certificate.Thumbprint;
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = previous;
            Server.Dispose();
        }
    }

    public class CloudClientTests : IClassFixture<CloudFixture>
    {
        private readonly CloudServer server;

        public CloudClientTests(CloudFixture fixture)
        {
            server = fixture.Server;
        }

        [Fact]
        public void DepSessionFetchesSyncsAndAssignsAProfileAndAnExpiredCursorIsADepException()
        {
            DepSession session = new DepManager(server.Url + "dep", "welronix-tests").EstablishSession(new DepCredentials(server.Dep.CredentialsJson));
            Assert.Equal("Example Org", session.Account.OrganizationName);

            DepDeviceList devices = session.FetchDevices(2);
            Assert.Equal(new[] { "C02DEP0001", "F9DEP00002", "DXDEP00003" }, devices.Devices.Select(d => d.SerialNumber));

            DepProfileResult defined = session.DefineProfile(new DepProfile { ProfileName = "Staff", Url = "https://127.0.0.1/enroll", IsSupervised = true });
            DepProfileResult assigned = session.AssignProfile(defined.ProfileUuid, new[] { "F9DEP00002", "NOSUCHSERIAL" });
            Assert.Equal(new[] { "F9DEP00002:Success", "NOSUCHSERIAL:NotAccessible" }, assigned.Devices.Select(d => d.SerialNumber + ":" + d.Status));
            server.Dep.AddDevice(new JObject { { "serial_number", "HXDEP00004" }, { "model", "iPad mini" } });

            DepDeviceList changes = session.SyncDevices(devices.Cursor);
            Assert.Equal(new[] { "F9DEP00002:Modified:" + defined.ProfileUuid, "HXDEP00004:Added:" },
                changes.Devices.Select(d => d.SerialNumber + ":" + d.OperationType + ":" + d.ProfileUuid));

            server.Dep.CursorLifetime = TimeSpan.Zero;
            DepException expired = Assert.Throws<DepException>(() => session.SyncDevices(changes.Cursor));
            Assert.Equal(DepError.ExpiredCursor, expired.Error);
        }

        [Fact]
        public void VppSessionListsAssetsLooksUpTheAppAndAssignsLicencesWhileTheyLast()
        {
            VppManager.ServiceConfigurationUrl = server.Vpp.ConfigurationUrl;
            VppManager manager = new VppManager { UserAgent = "welronix-tests" };
            VppSession session = manager.EstablishSession("eyJ0b2tlbiI6InZwcC1leGFtcGxlIn0");
            VppAsset asset = session.GetAssets(true).Single();
            Assert.Equal(2, asset.AvailableCount);
            Assert.Equal("Pages", VppLicensedApp.FromAsset(asset, session).Name);

            VppManageLicensesResult result = session.ManageLicenses(asset, new[] { "SERIAL1", "SERIAL2", "SERIAL3" }, VppAssociationType.Association);
            Assert.Equal(VppManagedLicensesStatus.FailedPartly, result.Status);
            Assert.Equal(new[] { false, false, true }, result.Associations.Select(a => a.HasError));
            Assert.Equal(0, session.GetAssets(true).Single().AvailableCount);

            VppUser registered = session.RegisterUser("staff-7", "eva@example.org");
            Assert.Equal(new[] { registered.UserId + ":eva@example.org:Registered" }, session.GetUsers().Users.Select(u => u.UserId + ":" + u.Email + ":" + u.Status));

            VppException error = Assert.Throws<VppException>(() => manager.EstablishSession("not-a-token"));
            Assert.Equal(VppErrorCode.InvalidAuthenticationToken, error.VppError.ErrorCode);
        }

        [Fact]
        public void WsbSessionWithAValidatedTokenReadsApplicationsAndRefusesASeatBeyondCapacity()
        {
            WsbManager manager = new WsbManager { BaseRequestUrl = server.Url + "wsb/V1/" };
            manager.PublicKeys.PrimaryPublicKeysUrl = server.Wsb.OpenIdConfigurationUrl;
            manager.PublicKeys.SecondaryPublicKeysUrl = server.Wsb.KeysUrl;
            WsbSession session = manager.EstablishSession(new WsbCredentials(server.Url + "wsb/token", null, "2b6f0d3e-wsb-client", "wsb-secret", false));

            WsbApplication app = session.GetApplications("en-us").Single();
            Assert.Equal("Company Portal", app.Localized.DisplayName);
            Assert.Equal("Microsoft.CompanyPortal_8wekyb3d8bbwe", app.Product.PackageFamilyName);
            Assert.Equal("anna@example.org", app.Seats.Single().AssignedTo);

            Assert.Equal("bo@example.org", session.AssignSeat(app.ProductKey, "bo@example.org").AssignedTo);
            WsbException full = Assert.Throws<WsbException>(() => session.AssignSeat(app.ProductKey, "cy@example.org"));
            Assert.Equal(HttpStatusCode.Conflict, full.ErrorCode);
        }

        [Fact]
        public void EmmServiceAccountSessionApprovesListsAndEntitlesWithinLicences()
        {
            const string enterprise = "LC0123abcd";
            AndroidEMMManager manager = new AndroidEMMManager(new AndroidEMMPemContext())
            {
                TokenUri = server.Url + "emm/token",
                AndroidEMMUri = server.SecureUrl + "emm/enterprises"
            };
            AndroidEMMSession session = manager.EstablishSession(new EnterpriseServiceAccount(server.Emm.CreateServiceAccount(enterprise).ToString(Formatting.None)));

            session.Products.Approve(enterprise, "com.example.notes", ApprovedPermissions.AllPermissions);
            Assert.Equal(new[] { "app:com.example.notes", "app:com.example.maps" }, session.Products.List(enterprise).Products.Select(p => p.ProductId).OrderByDescending(id => id));

            AndroidEMMEntitlementsResult free = session.Extras.CreateProductEntitlementsAsync(enterprise, "app:com.example.notes", new List<string> { "u100", "u200" }, false).Result;
            Assert.Equal(new[] { "u100", "u200" }, free.LicensedUsers.Users.Select(u => u.Id).OrderBy(id => id));
            AndroidEMMEntitlementsResult paid = session.Extras.CreateProductEntitlementsAsync(enterprise, "app:com.example.maps", new List<string> { "u100", "u200" }, false).Result;
            Assert.Equal(EntitlementResult.NotEnoughLicenses, paid.Result);

            User eva = session.Users.Insert(enterprise, UserManagementType.EMMManaged, UserAccountType.UserAccount, "eva", "Eva");
            Assert.Equal("eva:Eva", session.Users.Get(enterprise, eva.Id).AccountIdentifier + ":" + session.Users.Get(enterprise, eva.Id).DisplayName);

            session.Products.Approve(enterprise, "com.example.scan", ApprovedPermissions.CurrentPermissionsOnly);
            AndroidEMMException unpaid = Assert.Throws<AndroidEMMException>(() => session.Entitlements.Update(enterprise, eva.Id, "com.example.scan"));
            Assert.Equal("insufficientLicenses", unpaid.Error.FirstError.Reason);

            AndroidEMMException missing = Assert.Throws<AndroidEMMException>(() => session.Products.Get(enterprise, "com.example.none"));
            Assert.Equal(HttpStatusCode.NotFound, missing.Error.StatusCode);
        }
    }
}
