using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Welronix.Certificate
{
	public static class CertificateValidation
	{
		/// <summary>
		/// RemoteCertificateValidationCallback. Clients connect to the resolved IP address, so a
		/// name mismatch alone is accepted; any chain or availability error is not.
		/// </summary>
		public static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			return certificate != null && (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
		}
	}
}
