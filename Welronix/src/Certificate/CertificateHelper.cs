/*
 * Reads certificates from the local machine's certificate stores and creates self-signed
 * certificates by running an external certificate tool. The two store methods open the named store
 * read-only, walk its collection and close the store in a finally block. One returns every
 * certificate, the other the first one whose hash string matches. GenerateCert builds a command
 * line from the host name, runs the tool in the target folder and returns the path of the .cer
 * file it asked the tool to write.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Welronix.Certificate
{
    public static class CertificateHelper
    {
        public static List<X509Certificate2> GetCertificateListFromLocalStore(StoreName storeName)
        {
            List<X509Certificate2> result = new List<X509Certificate2>();
            // Stays null if the constructor throws, so the finally block only closes a store that
            // was actually created.
            X509Store store = null;
            try
            {
                store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator storeEnum = store.Certificates.GetEnumerator();
                while (storeEnum.MoveNext())
                {
                    X509Certificate2 cert = storeEnum.Current;
                    result.Add(cert);
                }
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
            return result;
        }

        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, string certHash)
        {
            X509Certificate2 result = null;
            X509Store store = null;
            try
            {
                store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator storeEnum = store.Certificates.GetEnumerator();
                while (storeEnum.MoveNext())
                {
                    X509Certificate2 cert = storeEnum.Current;
                    // GetCertHashString gives the thumbprint as upper-case hex and Equals here is
                    // ordinal and case-sensitive, so a lower-case or space-separated certHash
                    // never matches and null is returned.
                    if (cert.GetCertHashString().Equals(certHash))
                    {
                        result = cert;
                        break;
                    }
                }
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
            return result;
        }


        public static string GenerateCert(string hostAddress, string certFolder, string makeCertPath)
        {
            // Quotes and backslashes are stripped and dots become underscores, so host address
            // srv.local gives certFolder\srv_local.cer.
            string fullCertPath = certFolder + "\\" + hostAddress.Replace("\"", string.Empty).Replace("\\", string.Empty).Replace('.', '_') + ".cer";
            string safeHostAddress = hostAddress.Replace("\"", string.Empty).Replace("\\", string.Empty);
            // Asks the tool for a self-signed certificate with an exportable key and subject
            // CN=safeHostAddress, placed in the local machine's My store and also written to
            // fullCertPath.
            string arguments = "-r -pe -n \"CN=" + safeHostAddress + "\" -b 01/01/2000 -e 01/01/2036 -eku 1.3.6.1.5.5.7.3.1 -ss my -sr localmachine -sky exchange -sp \"Microsoft RSA SChannel Cryptographic Provider\" -sy 12 " + "\"" + fullCertPath + "\"";
            if (!Directory.Exists(certFolder))
                Directory.CreateDirectory(certFolder);

            Process p = new Process();
            try
            {
                p.StartInfo.FileName = makeCertPath;
                p.StartInfo.WorkingDirectory = certFolder;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Blocks until the tool exits; the exit code is not read, so the path is returned
                // whether or not the file was written.
                p.WaitForExit();
            }
            catch (Exception e)
            {
                throw e;
            }

            return fullCertPath;
        }
    }
}
