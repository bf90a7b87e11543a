using System;
using System.Text;

namespace Welronix.Util
{
    /// <summary>
    /// MD5 hashing helper
    /// </summary>
    public class MD5
    {
        
     
        /// <summary>
        /// Convert string to MD5 hash
        /// </summary>
        /// <param name="data">Input data as string</param>
        /// <param name="UseEncoding">Encoding used to read the input</param>
        /// <returns>Hex hash string</returns>
        public static string GetMD5(string data, Encoding UseEncoding)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = UseEncoding.GetBytes(data);
            bs = x.ComputeHash(bs);
            // BitConverter yields "A1-B2-..." and removing the dashes leaves 32 uppercase hex
            // characters for the 16-byte hash.
            return  BitConverter.ToString(bs).Replace("-", "");

        }
    }
}
