/*
 * Checks a stored license key against its serial number and its server activation, then fills in
 * the key's limit, expiry, hardware checksum and validity fields. ExtractLicenseInformation runs
 * the whole sequence. When no activation code is stored, ActivateLicense requests one from a SOAP
 * web service. The parsed serial number sits in a static field shared by every call. Once the
 * serial number check passes, the active workflow count and the final valid flag and message are
 * set even if activation then throws.
 */
namespace Galnelor.ValneLix.Core.ClassExtensions
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Xml.Linq;
    using Galnelor.ValneLix.Domain;
    using BelleVo.Licensing;
    using BelleVo.Security;
    using LicenseType = BelleVo.Licensing.LicenseType;

    public static class LicenseKeyExtensions
    {
        /// <summary>
        /// GetSerialNumber fills this on first use, and only a call with newLicenceAdded true
        /// clears it, so a different key passed without that flag is checked against the earlier
        /// parse.
        /// </summary>
        private static SerialNumber _serialNumber;

        public static void ExtractLicenseInformation(this LicenseKey licenseKey, bool newLicenceAdded = false)
        {
            if (newLicenceAdded)
            {
                _serialNumber = null;
            }

            SerialNumber serialNo = GetSerialNumber(licenseKey);

            licenseKey.WorkflowLimit = serialNo.UserLimit;
            // DateTime.MaxValue means the key can expire only if the activation check later lowers
            // the date.
            licenseKey.ExpirationDate = serialNo.HasExpirationDate ? serialNo.ExpirationDate : DateTime.MaxValue;
            licenseKey.HardwareId = Activation.GetHardwareChecksum();

            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var validationResult = serialNo.IsValid(
                licenseKey.CompanyName,
                "Unlimited User License",
                fileVersion.ProductMajorPart,
                serialNo.MinorVersion,
                0,
                0,
                DateTime.Today,
                0,
                default(ProductType),
                default(LicenseType));

            // Passes on NoError, or on KEY_DEVELOPMENT_KEY when the serial number is itself a
            // development license. Any other result throws before the try, so the finally steps
            // below do not run.
            if (((validationResult != ErrorCodes.NoError) && !((validationResult == ErrorCodes.KEY_DEVELOPMENT_KEY) && (serialNo.LicenseType == LicenseType.Development))))
            {
                licenseKey.ValidationMessage = "License key is invalid.";

                throw new Exception("License key did not validate. Error codes: " + validationResult);
            }

            licenseKey.DevelopmentKey = serialNo.LicenseType == LicenseType.Development;
            licenseKey.ValidForValneLix = true;

            // A failed activation check sets the expiry to yesterday before it throws, so the
            // finally block then marks the key expired.
            try
            {
                licenseKey.LicenseActivated = VerifyLicenseActivated(licenseKey);
            }
            catch (Exception ex)
            {
                licenseKey.LicenseActivated = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                LicenseKeyActiveWorkflows(licenseKey);
                SetValidFlagAndMessage(licenseKey);
            }
        }

        private static void LicenseKeyActiveWorkflows(LicenseKey licenseKey)
        {
            using (var dc = new DomainContainer())
            {
                // A workflow counts once when any of its linked services is not Retired; a
                // workflow with no linked services is not counted.
                licenseKey.ActiveWorkflows = dc.Workflows.Count(w => w.Service_Workflows.Any(sw => sw.Service.Status != ServiceStatus.Retired));
            }
        }

        private static string LicenseActivationEnvelope(string activationKey)
        {
            string token = Encryption4x.Encrypt($"VendorMessagingService|{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}");

            return $"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:mes=\"http://vendor.example/updateservices/messaging\"><soapenv:Header/><soapenv:Body><mes:ProductActivation><!--Optional:--><mes:Token>{token}</mes:Token><!--Optional:--><mes:ActivationKey>{activationKey}</mes:ActivationKey></mes:ProductActivation></soapenv:Body></soapenv:Envelope>";
        }

        private static string GetActivationCode(LicenseKey licenseKey)
        {
            // The code holds three comma-separated fields: key value, hardware checksum and
            // today's date. VerifyLicenseActivated splits them apart again.
            return Encryption4x.Encrypt(licenseKey.LicenseKeyValue + "," + licenseKey.HardwareId + "," + DateTime.Today.ToString("yyyy-MM-dd"));
        }

        private static SerialNumber GetSerialNumber(LicenseKey licenseKey)
        {
            if (_serialNumber == null)
            {
                _serialNumber = new SerialNumber(licenseKey.LicenseKeyValue);
            }

            return _serialNumber;
        }

        private static bool VerifyLicenseActivated(LicenseKey licenseKey)
        {
            try
            {
                if (string.IsNullOrEmpty(licenseKey.ActivationCode))
                {
                    ActivateLicense(licenseKey);

                    if (string.IsNullOrEmpty(licenseKey.ActivationCode))
                    {
                        return false;
                    }
                }

                string[] activationCode = Encryption4x.Decrypt(licenseKey.ActivationCode).Split(',');

                // A single field is the date stored by a failed ActivateLicense, and the expiry
                // becomes the earlier of the current expiry and that date plus ten days. For
                // example, a key due in a year whose failure date is today now expires in ten
                // days.
                if (activationCode.Length == 1)
                {
                    var tempDate = Convert.ToDateTime(activationCode[0]);
                    licenseKey.ExpirationDate = licenseKey.ExpirationDate < tempDate.AddDays(10) ? licenseKey.ExpirationDate : tempDate.AddDays(10);
                    return false;
                }
                else if (activationCode.Length >= 3)
                {
                    var storedHardwareChecksum = HardwareChecksum.Parse(activationCode[1]);
                    var currentChecksum = HardwareChecksum.Parse(licenseKey.HardwareId);

                    var licenceKeyLegacyMode = false;
                    // Legacy mode needs five or more fields with the fourth equal to "1", and it
                    // skips only the hardware comparison.
                    if ((activationCode.Length > 4) && activationCode[3].Equals("1"))
                    {
                        licenceKeyLegacyMode = true;
                    }

                    if (!activationCode[0].Equals(licenseKey.LicenseKeyValue, StringComparison.InvariantCultureIgnoreCase))
                    {
                        licenseKey.ExpirationDate = DateTime.Now.AddDays(-1);
                        throw new Exception("License key activation code failed validation. The activation code does not match the license key");
                    }

                    if (!storedHardwareChecksum.Equals(currentChecksum) && !licenceKeyLegacyMode)
                    {
                        licenseKey.ExpirationDate = DateTime.Now.AddDays(-1);
                        throw new Exception("License key activation code failed validation. The activation code does not the hardware id of the server");
                    }
                }
            }
            catch (Exception)
            {
                licenseKey.ExpirationDate = DateTime.Now.AddDays(-1);
                throw new Exception("Failed to validate license activation.");
            }

            return true;
        }

        private static void ActivateLicense(LicenseKey licenseKey)
        {
            int returnCode = 100;

            try
            {
                string activationCode = GetActivationCode(licenseKey);

                using (var c = new WebClient())
                {
                    c.Headers.Add("content-type", "text/xml");
                    byte[] data = Encoding.Default.GetBytes(LicenseActivationEnvelope(activationCode));

                    byte[] rawResult = c.UploadData("http://updates.vendor.example/us/messagingservice.asmx", data);

                    // The full text content of the root element must parse as an integer, and only
                    // the value 1 stores the new activation code.
                    returnCode = System.Convert.ToInt32(XElement.Parse(Encoding.Default.GetString(rawResult)).Value);
                }

                if (returnCode == 1)
                {
                    licenseKey.ActivationCode = activationCode;
                }
                else
                {
                    throw new Exception($"Failed to activate license key. Return code: {returnCode}");
                }
            }
            catch (Exception)
            {
                // Any failure, including a reply other than 1, stores an encrypted single-field
                // code holding today's date. A later VerifyLicenseActivated call reads that date
                // as the start of the ten-day grace period.
                licenseKey.ActivationCode = Encryption4x.Encrypt(DateTime.Today.ToString("yyyy-MM-dd"));

                throw new Exception("Failed to activate license key.");
            }
        }

        /// <summary>
        /// Expiry is checked before the workflow count, so an expired key never shows the
        /// underlicensed message. Equal active and limit counts stay valid.
        /// </summary>
        private static void SetValidFlagAndMessage(LicenseKey licenseKey)
        {
            licenseKey.LicenseKeyValid = true;
            if (licenseKey.ExpirationDate < DateTime.Now)
            {
                licenseKey.LicenseKeyValid = false;
                licenseKey.ValidationMessage = $"License key has expired - no workflows will run. Expire date: {licenseKey.ExpirationDate.ToString("yyyy-MM-dd")}.";
            }
            else if (licenseKey.ActiveWorkflows > licenseKey.WorkflowLimit)
            {
                // Limit minus active is negative here: a limit of 5 with 7 active workflows
                // reports -2.
                string compliance = (licenseKey.WorkflowLimit - licenseKey.ActiveWorkflows).ToString();

                licenseKey.LicenseKeyValid = false;
                licenseKey.ValidationMessage = "System underlicensed. Compliance: " + compliance + ". Workflow engine is disabled.";
            }
        }
    }
}
