// Stand-in for the BelleVo licensing library (BelleVo.Licensing), which is not served. The real
// key format is unknown, so this stand-in reads nothing from a key and refuses every key: there is
// no key format, no generator and nothing that lets a key pass.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelleVo.Licensing
{
    public enum ErrorCodes
    {
        NoError = 0,
        KEY_INVALID,
        KEY_DEVELOPMENT_KEY
    }

    public enum ProductType
    {
        Standard = 0
    }

    public enum LicenseType
    {
        None = 0,
        Development
    }

    public class SerialNumber
    {
        /// <summary>Reads nothing from the key: its format is unknown.</summary>
        public SerialNumber(string key)
        {
        }

        public int UserLimit => 0;

        public bool HasExpirationDate => true;

        /// <summary>A refused key has expired already.</summary>
        public DateTime ExpirationDate => DateTime.MinValue;

        public int MinorVersion => 0;

        public LicenseType LicenseType => LicenseType.None;

        /// <summary>Never returns NoError: every key is refused.</summary>
        public ErrorCodes IsValid(string companyName, string productName, int majorVersion, int minorVersion, int build, int revision, DateTime date, int userCount, ProductType productType, LicenseType licenseType)
        {
            return ErrorCodes.KEY_INVALID;
        }
    }

    public static class Activation
    {
        /// <summary>A fingerprint of this machine: a SHA-256 of its name and its /etc/machine-id.</summary>
        public static string GetHardwareChecksum()
        {
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + machineId));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }

    public sealed class HardwareChecksum
    {
        private readonly string _value;

        private HardwareChecksum(string value)
        {
            _value = value;
        }

        public static HardwareChecksum Parse(string checksum)
        {
            if (checksum == null)
            {
                throw new ArgumentNullException(nameof(checksum));
            }
            return new HardwareChecksum(checksum.Trim().ToUpperInvariant());
        }

        public override bool Equals(object obj)
        {
            var other = obj as HardwareChecksum;
            return other != null && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }
}
