using Galnelor.ValneLix.Core.Security;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    /// <summary>Runs pwsh.</summary>
    public class EncryptionTests
    {
        [Fact]
        public void EncryptsAndDecryptsAString()
        {
            var encryption = new Encryption();

            var secret = encryption.EncryptString("pa'ss wörd");

            Assert.NotEqual("pa'ss wörd", secret);
            Assert.Equal("pa'ss wörd", encryption.DecryptString(secret));
        }
    }
}
