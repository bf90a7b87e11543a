using System;
using System.Diagnostics;
using System.IO;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Helpers;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    [Collection(DomainDatabase.Collection)]
    public class ApHttpClientTests
    {
        [Fact]
        public void EncryptsAndDecryptsThroughThePortalApiWithTheXsrfTokens()
        {
            DomainDatabase.CreateFresh();
            int port = TestPaths.FreePort();
            using (var context = new DomainContainer())
            {
                var setting = new Setting { Key = "PortalBaseAddress" };
                setting.SettingValues.Add(new SettingValue { Value = "http://127.0.0.1:" + port + "/" });
                context.Settings.Add(setting);
                context.SaveChanges();
            }
            string data = Path.GetTempFileName();
            File.WriteAllText(data, "{}");
            Process api = TestPaths.StartMono(TestPaths.Output("ValneLixApi.exe"), "\"" + data + "\" " + port);
            try
            {
                api.StandardOutput.ReadLine();
                using (var client = new ApHttpClient())
                {
                    foreach (string value in new[] { "pa\"ss\\wörd", "second value" })
                    {
                        string encrypted = client.EncryptValue(value);
                        Assert.NotEqual(value, encrypted);
                        Assert.Equal(value, client.DecryptValue(encrypted));
                    }
                    byte[] tampered = Convert.FromBase64String(client.EncryptValue("secret"));
                    tampered[20] ^= 1;
                    Assert.Contains("Failed to decrypt", Assert.Throws<Exception>(() => client.DecryptValue(Convert.ToBase64String(tampered))).Message);
                }
            }
            finally
            {
                api.Kill();
                File.Delete(data);
            }
        }
    }
}
