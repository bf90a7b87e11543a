using System;
using Galnelor.ValneLix.Core.Powershell;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    /// <summary>Runs pwsh.</summary>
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
        }
    }
}
