// Stand-in for the BelleVo licensing library's activation cipher (BelleVo.Security), which is not
// served: it holds no cipher, so it encrypts and decrypts nothing.
using System;

namespace BelleVo.Security
{
    public static class Encryption4x
    {
        public static string Encrypt(string value)
        {
            throw new NotSupportedException("The BelleVo activation cipher is not available.");
        }

        public static string Decrypt(string value)
        {
            throw new NotSupportedException("The BelleVo activation cipher is not available.");
        }
    }
}
