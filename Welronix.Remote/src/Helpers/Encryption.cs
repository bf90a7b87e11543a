/*
 * Encrypts a SecureString with Windows DPAPI through DpapiProtectedConfigurationProvider: the
 * plain text is wrapped in a data element and the encrypted XML is returned as text. Decrypt
 * reverses this into a new SecureString. ConvertToUnSecureString copies a SecureString into an
 * ordinary managed string for the encrypt step.
 */
using System;
using System.Linq;
using System.Security;
using System.Configuration;
using System.Xml;
using System.Runtime.InteropServices;
using System.IO;

namespace Welronix.Remote.Helpers
{
    public class Encryption
    {
        public static String Encrypt(SecureString data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<data></data>");
            // While encrypting, the plain text exists as a managed string and inside the
            // XmlDocument.
            doc.DocumentElement.InnerText = ConvertToUnSecureString(data);
            return new DpapiProtectedConfigurationProvider().Encrypt(doc).OuterXml;
        }

        public static SecureString Decrypt(String data)
        {
            SecureString sstrData = new SecureString();
            try
            {
                XmlDocument doc1 = new XmlDocument();
                // A null XmlResolver keeps the documents from fetching external resources while
                // loading.
                doc1.XmlResolver = null;
                doc1.LoadXml(data);
                XmlDocument doc2 = new XmlDocument();
                doc2.XmlResolver = null;
                // The document is rewritten through an XmlWriter, whose default settings put an
                // XML declaration first, so the encrypted element is expected at child index 1 of
                // doc2.
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlWriter xw = XmlWriter.Create(sw))
                    {
                        doc1.WriteTo(xw);
                        xw.Flush();
                        doc2.LoadXml(sw.GetStringBuilder().ToString());
                    }
                }

                // Each decrypted character is appended to the secure string; any failure disposes
                // the partial secure string and rethrows.
                new DpapiProtectedConfigurationProvider().Decrypt(doc2.ChildNodes[1]).InnerText.ToCharArray().ToList().ForEach(c => sstrData.AppendChar(c));
                return sstrData;
            }
            catch (Exception)
            {
                sstrData.Dispose();
                throw;
            }
        }

        public static string ConvertToUnSecureString(SecureString secstrPassword)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // Copies the text into unmanaged memory; the finally block zeroes and frees it
                // even when the conversion fails.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secstrPassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
