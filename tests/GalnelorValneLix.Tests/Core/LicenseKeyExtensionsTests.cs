using System;
using Galnelor.ValneLix.Core.ClassExtensions;
using Galnelor.ValneLix.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    public class LicenseKeyExtensionsTests
    {
        [Fact]
        public void TheLicenceCheckRefusesTheKey()
        {
            var key = new LicenseKey { LicenseKeyValue = "AAAA-BBBB-CCCC-DDDD", CompanyName = "Contoso" };

            var error = Assert.Throws<Exception>(() => key.ExtractLicenseInformation(true));

            Assert.StartsWith("License key did not validate", error.Message);
            Assert.Equal("License key is invalid.", key.ValidationMessage);
            Assert.False(key.LicenseKeyValid);
            Assert.False(key.ValidForValneLix);
        }
    }
}
