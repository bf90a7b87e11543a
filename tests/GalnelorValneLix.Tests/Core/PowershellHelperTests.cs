using System;
using System.Linq;
using System.Management.Automation;
using Autofac;
using Galnelor.ValneLix.Core.Interfaces;
using Galnelor.ValneLix.Core.Ioc;
using Galnelor.ValneLix.Core.Powershell;
using Galnelor.ValneLix.Domain;
using GalnelorValneLix.Tests.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    /// <summary>Runs pwsh.</summary>
    [Collection(DomainDatabase.Collection)]
    public class PowershellHelperTests
    {
        private const string Script = "function Set-Mailbox { param([string]$Identity, [int]$Quota) \"$Identity=$Quota\" }";

        [Fact]
        public void ReadsAScriptsFunctionAndParametersAndChecksItsSyntax()
        {
            var helper = new PowershellHelper(null, null, null);

            Assert.Equal("Set-Mailbox", helper.GetPowershellFunctionName(Script));
            Assert.Equal(new[] { "Identity", "Quota" }, helper.GetPowershellFunctionParameters(Script));
            helper.ValidatePowershellFunction(Script);
            var error = Assert.Throws<Exception>(() => helper.ValidatePowershellFunction("function Broken { param($a"));
            Assert.Contains("Missing ')' in function parameter list.", error.Message);
            Assert.Throws<Exception>(() => helper.GetPowershellFunctionName("Get-Date"));

            // Enum values come back from pwsh as a property and as a script method's output.
            PSObject output = PowerShell.Create().AddScript("[pscustomobject]@{ Day = [DayOfWeek]::Monday } | Add-Member -PassThru -Force ScriptMethod ToString { [DayOfWeek]::Tuesday }").Invoke()[0];
            Assert.Equal("Monday Tuesday", helper.GetObjectAttribute("day", output) + " " + helper.GetObjectAttribute("Date", output));
        }

        [Fact]
        public void BuildsAndSavesAProxyCommand()
        {
            IocBuilderTests.CreateDatabase(new PowershellCommandExtension { CommandName = "Get-Date", MutexName = "ValneLixDate", Dependencies = "System.Web,System.Xml" });

            var script = new IocBuilder().Container.Resolve<IPowershellHelper>().GetPsCommandProxyScript();

            Assert.StartsWith("[System.Reflection.Assembly]::LoadWithPartialName(\"System.Web\")\r\n[System.Reflection.Assembly]::LoadWithPartialName(\"System.Xml\")\r\nfunction Get-Date {", script);
            Assert.Contains("'ValneLixDate'", script);
            using (var db = new DomainContainer())
            {
                Assert.Contains(db.PowershellCommandExtensions.Single().ProxyScript, script);
            }
        }
    }
}
