using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GalnelorValneLix.Tests.ActiveDirectory
{
    /// <summary>
    /// The stand-in directory (stubs/ldap: slapd with directory.ldif) on a free loopback port, and Mono's
    /// System.DirectoryServices pointed at it for binds that name no server (the values Mono reads from
    /// the mainsoft.directoryservices/settings section).
    /// </summary>
    public class StandInDirectory : IDisposable
    {
        public const string Collection = "Stand-in directory";

        private readonly string _data = Path.Combine(Path.GetTempPath(), "valnelix-ldap-" + Guid.NewGuid().ToString("N"));

        public StandInDirectory()
        {
            Port = TestPaths.FreePort();
            var start = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(TestPaths.Root, "stubs/ldap/start-ldap.sh") + "\" " + Port + " \"" + _data + "\"") { UseShellExecute = false });
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
            AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapHost", "127.0.0.1");
            AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapPort", Port.ToString());
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            var slapd = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(_data, "slapd.pid")).Trim()));
            slapd.Kill();
            slapd.WaitForExit();
            Directory.Delete(_data, true);
        }
    }

    [CollectionDefinition(StandInDirectory.Collection)]
    public class StandInDirectoryCollection : ICollectionFixture<StandInDirectory>
    {
    }
}
