/*
 * Computes MD5, SHA-1 and SHA-256 hashes of UTF-16 text and runs Triple DES in two styles. The
 * first style turns a passphrase into a key through ComputeHash and pairs it with a fixed IV, so
 * EncryptDES and DecryptDES round-trip with only the passphrase. The second style takes an
 * explicit key and IV, encodes text as UTF-8 and streams it through a CryptoStream into a
 * MemoryStream. Its string and Base64 methods only wrap the byte methods. Decryption needs the
 * same key, IV and text wrapper that encryption used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Welronix.Util
{
    public class Encryption
    {
        // MD5

        public static byte[] ComputeHash(string key)
        {
            // MD5 gives 16 bytes, which is a valid Triple DES key length, so CreateDES can use the
            // hash directly as its key.
            MD5CryptoServiceProvider _hashProvider = new MD5CryptoServiceProvider();
            return _hashProvider.ComputeHash(System.Text.Encoding.Unicode.GetBytes(key));            
        }

        public static byte[] ComputeSHA1Hash(string text)
        {
            byte[] toBeHashed = Encoding.Unicode.GetBytes(text);
            return new System.Security.Cryptography.SHA1Managed().ComputeHash(toBeHashed);
        }

        public static byte[] ComputeSHA256Hash(string text)
        {
            byte[] toBeHashed = Encoding.Unicode.GetBytes(text);
            return new SHA256Managed().ComputeHash(toBeHashed);
        }

        // DES
        
        public static TripleDES CreateDES(string key)
        {
            return CreateDES(ComputeHash(key));
        }

        public static TripleDES CreateDES(byte[] keyHash)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider() { Key = keyHash };
            // BlockSize is in bits, so 64 / 8 gives an 8-byte IV. A new array holds zeros, so
            // every call builds the same IV, and that lets decryption reproduce encryption.
            des.IV = new byte[des.BlockSize / 8];
            return des;
        }

        public static byte[] EncryptDES(byte[] plain, string key)
        {
            // TransformFinalBlock handles the whole input in one call and adds the provider's
            // default PKCS7 padding, so 10 plain bytes become 16 cipher bytes.
            return CreateDES(key).CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
        }

        public static byte[] DecryptDES(byte[] cypher, string key)
        {
            // Padding is stripped here, and a wrong passphrase normally makes this throw a
            // CryptographicException.
            return CreateDES(key).CreateDecryptor().TransformFinalBlock(cypher, 0, cypher.Length);
        }
        
        // 3 DES

        public static  byte[] EncryptToTripleDESToBytes(byte[] desKey, byte[] desIV, string data)
        {
            byte[] result = null;
            try
            {
                MemoryStream ms = new MemoryStream();

                byte[] byteData = new UTF8Encoding().GetBytes(data);

                TripleDESCryptoServiceProvider tDESalg = new TripleDESCryptoServiceProvider();

                CryptoStream csEncrypt = new CryptoStream(ms,
                   tDESalg.CreateEncryptor(desKey, desIV), CryptoStreamMode.Write);
                csEncrypt.Write(byteData, 0, byteData.Length);
                // Closing the CryptoStream flushes the final padded block into ms and closes ms
                // too. ToArray still works on a closed MemoryStream.
                csEncrypt.Close();
                ms.Close();
                result = ms.ToArray();

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;


        }

        public  static string EncryptToTripleDESToString(byte[] desKey, byte[] desIV, string data)
        {
            string result = null;


            try
            {
                result = new UTF8Encoding().GetString(EncryptToTripleDESToBytes(desKey, desIV, data));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public static string EncryptToTripleDESToBase64( byte[] desKey, byte[] desIV, string data)
        {
            string result = null;


            try
            {
                // Encrypted bytes become Base64 text, which DecryptTripleDESFromBase64 reverses.
                result = Convert.ToBase64String(EncryptToTripleDESToBytes(desKey, desIV, data));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }


        public  static  string DecryptTripleDESFromBytes( byte[] byteData, byte[] desKey, byte[] desIV)
        {
            string result = null;
            try
            {
                MemoryStream ms = new MemoryStream();

               

                TripleDESCryptoServiceProvider tDESalg = new TripleDESCryptoServiceProvider();

                CryptoStream csEncrypt = new CryptoStream(ms,
                  tDESalg.CreateDecryptor(desKey, desIV), CryptoStreamMode.Write);
                csEncrypt.Write(byteData, 0, byteData.Length);
                csEncrypt.Close();
                ms.Close();
                // The decrypted bytes are decoded as UTF-8, the inverse of the encoding used in
                // EncryptToTripleDESToBytes.
                result = new UTF8Encoding().GetString(ms.ToArray());

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public static  string DecryptTripleDESFromString( string data,  byte[] desKey, byte[] desIV)
        {
            string result = null;

         
            try
            {
                result = Encryption.DecryptTripleDESFromBytes(new UTF8Encoding().GetBytes(data), desKey, desIV);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        public static string DecryptTripleDESFromBase64( string b64data,  byte[] desKey, byte[] desIV)
        {
            string result = null;


            try
            {
                // Invalid Base64 makes FromBase64String throw a FormatException before any
                // decryption starts.
                result = Encryption.DecryptTripleDESFromBytes(Convert.FromBase64String(b64data), desKey, desIV);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }


    }
}
