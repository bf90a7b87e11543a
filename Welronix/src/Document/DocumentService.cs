using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text;
using Welronix.Util;
using Welronix.Checksum;

namespace Welronix.Document
{
    /// <summary>
    /// Document service
    /// </summary>
    public class DocumentService
    {
        #region Members
        /// <summary>
        /// Maximum size of document key
        /// </summary>
        public const int DOCUMENT_KEY_MAX = 32;

        /// <summary>
        /// Extension of Welronix document ie. *.rvldoc
        /// </summary>
        public const string WELRONIX_DOC_EXT = ".rvldoc";
        //
        // Document encyption service information
        //
        private const string MS_DEF_PROV = "Microsoft Base Cryptographic Provider v1.0";
        private const uint PROV_RSA_FULL = 1;
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        private const uint CRYPT_EXPORTABLE = 0x00000001;
        private const uint CRYPT_NEWKEYSET = 0x8;
        private const uint CRYPT_DELETEKEYSET = 0x00000010;
        private const uint CRYPT_MACHINE_KEYSET = 0x00000020;
        private const uint CRYPT_SILENT = 0x00000040;
        private const uint NTE_BAD_KEYSET = 0x80090016;
        // ALG_ID
        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa375549(v=VS.85).aspx
        private const uint ALG_TYPE_ANY = 0;
        private const uint ALG_TYPE_STREAM = (4 << 9);
        private const uint ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        private const uint ALG_CLASS_HASH = (4 << 13);
        private const uint ALG_SID_RC4 = 1;
        private const uint ALG_SID_MD5 = 3;
        private const uint CALG_MD5 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5);
        private const uint CALG_RC4 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4);

        //
        // Document file header format
        //
        // struct DocumentHeader
        // {
        //     uint tag // Welronix
        //     uint version
        //     uint type 
        //     uint flags 
        //     uint size
        //     uint checksum 
        // } 
        //
        private struct DocumentHeader
        {
            public uint tag;
            public uint version;
            public uint type;
            public uint flags;
            public uint size;
            public uint checksum;
        }
        private const uint welronixHeaderTag = 0x04217647; // Welronix
        
        byte [] key = null;
        #endregion

        #region PInvoke
        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptCreateHash(IntPtr hProv,uint Algid,IntPtr hKey,uint dwFlags,out IntPtr phHash);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptHashData(IntPtr hHash, byte [] pbData, uint dwDataLen, uint dwFlags);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptDeriveKey(IntPtr hProv, uint Algid, IntPtr hBaseData, uint dwFlags, out IntPtr phKey);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptEncrypt(IntPtr hKey, IntPtr hHash, bool final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen, uint dwBufLen);
        
        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptDestroyKey (IntPtr hKey);
        
        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
        
        [DllImport("Kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern uint GetLastError();
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor that initializes class with defaults
        /// </summary>
        public DocumentService()
            : this(null)
        {
        }
        /// <summary>
        /// Constructor that initializes class from passed key byte array
        /// </summary>
        /// <param name="key">key value</param>
        public DocumentService(byte[] key)
        {
            this.key = key;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Encrypt and save document data to disk with default key
        /// </summary>
        /// <param name="documentInfo">document information</param>
        public static void SaveDocument(DocumentInfo documentInfo)
        {
            SaveDocument(null, documentInfo);
        }

        /// <summary>
        /// Encrypt and save document data to disk with passed key
        /// </summary>
        /// <param name="key"></param>
        public static void SaveDocument(byte[] key, DocumentInfo documentInfo)
        {
            byte[] data = null;
            byte[] hdrData = null;

            DocumentHeader doc = new DocumentHeader();
            DocumentService ds = new DocumentService(key);

            FileStream fs = null;

            if (ds.VerifyDocumentInfo(documentInfo, false) == false)
                throw new DocumentServiceException("Failed to verify document info");

            if ((documentInfo.Flags & DocumentFlags.documentFlagEncrypted) > 0)
            {
                ds.EncryptDocument(documentInfo, out doc, out data);
            }
            else
            {
                if (documentInfo.Type == DocumentType.documentTypeXml)
                {
                    // We want to save in native xml format and avoid BOM writing by 
                    // XmlDocument if no attribute changes have been made
                    File.Delete(documentInfo.FileNamePath);
                    ((XmlDocument)documentInfo.Data).Save(documentInfo.FileNamePath);
                    return;
                }
            }

            try
            {
                fs = File.Create(documentInfo.FileNamePath);

                if (data != null)
                {
                    hdrData = Codec.ByteArrayFromValueType(doc);
                    fs.Write(hdrData, 0, hdrData.Length);
                    fs.Write(data, 0, data.Length);
                }
                else
                {
                    hdrData = documentInfo.Data as byte[] ?? Encoding.Unicode.GetBytes((String)documentInfo.Data);
                    fs.Write(hdrData, 0, hdrData.Length);
                }
            }
            catch (Exception e)
            {
                throw new DocumentServiceException(e.Message, DocumentServiceCodes.Error);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Load and decrypt document from disk using default key
        /// </summary>
        public static void LoadDocument(DocumentInfo documentInfo)
        {
            LoadDocument(null, documentInfo);
        }

        /// <summary>
        /// Load and decrypt document from disk using passed key
        /// </summary>
        public static void LoadDocument(byte [] key, DocumentInfo documentInfo)
        {
            DocumentService ds = new DocumentService(key);
            byte[] data = null;
            DocumentHeader doc = new DocumentHeader();
            
            if (ds.VerifyDocumentInfo(documentInfo, true) == false)
                throw new DocumentServiceException("Failed to verify document info");

            if ((documentInfo.Flags & DocumentFlags.documentFlagEncrypted) > 0)
            {
                ds.DecryptDocument(documentInfo, out doc, out data);
            }
            else
            {
                ds.GetDataFromFile(documentInfo.FileNamePath, out data);
            }

            documentInfo.DocumentSize = data.Length;

            switch (documentInfo.Type)
            {
                case DocumentType.documentTypeXml:
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(Encoding.UTF8.GetString(data));
                    documentInfo.Data = xmlDoc;
                    break;
                case DocumentType.documentTypeBinary:
                    documentInfo.Data = data;
                    break;
                case DocumentType.documentTypeText:
                    documentInfo.Data = Encoding.Unicode.GetString(data);
                    break;
            }
        }

        /// <summary>
        /// Load and decrypt document as string using default key
        /// </summary>
        /// <returns></returns>
        public static string LoadDocumentAsString(string fileNamePath)
        {
            return LoadDocumentAsString(null, fileNamePath);
        }

        /// <summary>
        /// Load and decrypt document as string using passed key
        /// </summary>
        /// <param name="fileNamePath"></param>
        /// <returns></returns>
        public static string LoadDocumentAsString(byte [] key, string fileNamePath)
        {
            DocumentInfo di = new DocumentInfo(fileNamePath, DocumentType.documentTypeText);
            LoadDocument(key, di);

            return (string)di.Data;
        }

        /// <summary>
        /// Load and decrypt document as xml using default key
        /// </summary>
        public static XmlDocument LoadDocumentAsXml(string fileNamePath)
        {
            return LoadDocumentAsXml(null, fileNamePath);
        }

        /// <summary>
        /// Load and decrypt document as xml using passed key
        /// </summary>
        public static XmlDocument LoadDocumentAsXml(byte[] key, string fileNamePath)
        {
            DocumentInfo di = new DocumentInfo(fileNamePath, DocumentType.documentTypeXml);
            LoadDocument(key, di);

            return (XmlDocument)di.Data;
        }

        public byte[] Key 
        {
            get { return key; }
            set { key = value; }
        }
        #endregion

        #region Private Methods
        private void EncryptDocument(DocumentInfo documentInfo, out DocumentHeader documentHeader, out byte [] data)
        {
            string fileNamePath = documentInfo.FileNamePath;

            if (fileNamePath.EndsWith(DocumentService.WELRONIX_DOC_EXT) == false)
                fileNamePath += DocumentService.WELRONIX_DOC_EXT;
            documentInfo.FileNamePath = fileNamePath;

            switch (documentInfo.Type)
            {
                case DocumentType.documentTypeXml:
                    XmlDocument doc = (XmlDocument)documentInfo.Data;
                    MemoryStream ss = new MemoryStream();
                    doc.Save(ss);

                    data = ss.ToArray();
                    break;
                case DocumentType.documentTypeText:
                    data = Encoding.Unicode.GetBytes((String)documentInfo.Data);
                    break;
                case DocumentType.documentTypeBinary:
                    data = (byte[])documentInfo.Data;
                    break;
                default:
                    data = null;
                    throw new DocumentServiceException("An invalid document type was detected");
            }

            if (key == null)
                throw new DocumentServiceException("Key required to encrypt document", DocumentServiceCodes.KeyRequired);

            documentHeader = new DocumentHeader();
            documentHeader.tag = welronixHeaderTag;
            documentHeader.type = (uint)documentInfo.Type;
            documentHeader.version = 0x01;
            documentHeader.flags = 0;
            documentHeader.checksum = Checksum.Crc32.GetBytesCRC32(data);
            documentHeader.size = (uint)data.Length;

            if (CryptData(true, data, documentHeader.size) == false)
                throw new DocumentServiceException("Failed to encrypt document");
        }

        private void DecryptDocument(DocumentInfo documentInfo, out DocumentHeader documentHeader, out byte [] data)
        {
            string fileNamePath = documentInfo.FileNamePath + DocumentService.WELRONIX_DOC_EXT;
            bool success;

            // Initialize header
            documentHeader = new DocumentHeader();

            // See if the file exists by including the .rvldoc extir and try to load it
            if ((success = GetDataFromFile(fileNamePath, out documentHeader, out data)) == false)
            {
                // If we cant load by including the .rvldoc extir try to load it with out the ext
                // This is the case for all pre-vdoc 1.7.**** *.vdoc/*.doc documents
                success = GetDataFromFile(documentInfo.FileNamePath, out documentHeader, out data);
            }

            if (success == false)
                throw new DocumentServiceException("Failed to load document from disk", DocumentServiceCodes.FileNotFound);
            
            if (key == null)
                throw new DocumentServiceException("Key required to decrypt document", DocumentServiceCodes.KeyRequired);

            if (CryptData(false, data, documentHeader.size) == false)
                throw new DocumentServiceException("Failed to decrypt document");

            if (Crc32.GetBytesCRC32(data) != documentHeader.checksum)
                throw new DocumentServiceException("Checksum validation failed", DocumentServiceCodes.ChecksumFailed);
        }

        private bool GetDataFromFile(string fileNamePath, out DocumentHeader documentHeader, out byte[] data)
        {
            // If we cant get data with the given name return false
            documentHeader = new DocumentHeader();
            data = null;

            try
            {
                byte [] fileData = File.ReadAllBytes(fileNamePath);

                // See if the file contains a document file header
                int headeSize = Marshal.SizeOf(documentHeader);

                documentHeader = (DocumentHeader)Codec.ValueTypeFromByteArray(typeof(DocumentHeader), fileData);
                data = new byte[fileData.Length - headeSize];

                Array.Copy(fileData, headeSize, data, 0, fileData.Length - headeSize);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private bool GetDataFromFile(string fileNamePath, out byte[] data)
        {
            // If we cant get data with the given name return false
            data = null;

            try
            {
                data = File.ReadAllBytes(fileNamePath);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private bool VerifyDocumentInfo(DocumentInfo documentInfo, bool loading)
        {
            bool verified = false;
            String pathName = documentInfo.FileNamePath;

            if (loading == true)
            {
                // File may or maynot have come from Welronix and have .rvldoc extension
                // Just to make sure we check it
                verified = File.Exists(pathName);
                
                if (verified == false)
                {
                    pathName = documentInfo.FileNamePath + DocumentService.WELRONIX_DOC_EXT;
                    verified = File.Exists(pathName);
                }

                if (verified == true)
                {
                    if (Path.GetExtension(pathName).ToLower() == DocumentService.WELRONIX_DOC_EXT)
                        documentInfo.Flags |= DocumentFlags.documentFlagEncrypted;
                    else
                        documentInfo.Flags &= ~DocumentFlags.documentFlagEncrypted;
                }
            }
            else
            {
                // Check for force no encryption flags since we are saving now
                if ((documentInfo.Flags & DocumentFlags.documentFlagForceNoEncryption) == 0)
                    documentInfo.Flags |= DocumentFlags.documentFlagEncrypted;
                verified = true;
            }

            return verified;
        }
        // as mentioned at:
        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa378829(v=vs.85).aspx
        // http://social.msdn.microsoft.com/forums/en/csharpgeneral/thread/306ad094-e447-42be-99c3-238b88727d43
        private bool CryptData(bool encrypt, byte[] data, uint dataLength)
        {
            IntPtr hKey = IntPtr.Zero;
            IntPtr hCryptProvider = IntPtr.Zero;
            IntPtr hCryptHash = IntPtr.Zero;
            IntPtr hEncData = IntPtr.Zero;
            bool success = false;
            uint encDataLength = 0;

            // Make sure we have a key
            if (Key == null)
                return false;

            // Get handle to the crypto provider
            if ((success = CryptAcquireContext(out hCryptProvider, null, MS_DEF_PROV, PROV_RSA_FULL, 0)) == false)
            {
                if (GetLastError() == NTE_BAD_KEYSET)
                    success = CryptAcquireContext(out hCryptProvider, null, MS_DEF_PROV, PROV_RSA_FULL, CRYPT_NEWKEYSET);
                
                if (success == false)
                    return CloseHandles(success, hKey, hCryptProvider, hCryptHash);
            }

            // Create hash object
            if ((success = CryptCreateHash(hCryptProvider, CALG_MD5, IntPtr.Zero, 0, out hCryptHash)) == false)
                return CloseHandles(success, hKey, hCryptProvider, hCryptHash);

            // Hash password string
            if ((success = CryptHashData(hCryptHash, key, (uint)key.Length, 0)) == false)
                return CloseHandles(success, hKey, hCryptProvider, hCryptHash);
            
            // Get handle to a session key
            if ((success = CryptDeriveKey(hCryptProvider, CALG_RC4, hCryptHash, CRYPT_EXPORTABLE, out hKey)) == false)
                return CloseHandles(success, hKey, hCryptProvider, hCryptHash);

            // Allocate memory for the encrypted data
            encDataLength = dataLength;

            hEncData = Marshal.AllocHGlobal((int)dataLength);

            Marshal.Copy(data, 0, hEncData, (int)dataLength);

            // Encrypt / Decrypt
            if (encrypt)
                success = CryptEncrypt(hKey, IntPtr.Zero, true, 0, hEncData, ref encDataLength, dataLength);
            else
                success = CryptDecrypt(hKey, IntPtr.Zero, true, 0, hEncData, ref encDataLength);

            Marshal.Copy(hEncData, data, 0, (int)dataLength);
            Marshal.FreeHGlobal(hEncData);

            return CloseHandles(success, hKey, hCryptProvider, hCryptHash);
        }

        private bool CloseHandles(bool success, IntPtr hCryptSessionKey, IntPtr hCryptProvider, IntPtr hCryptHash)
        {
            if (hCryptSessionKey != IntPtr.Zero)
            {
                CryptDestroyKey(hCryptSessionKey);
                hCryptSessionKey = IntPtr.Zero;
            }

            // Destroy hash object
            if (hCryptHash != IntPtr.Zero)
            {
                CryptDestroyHash(hCryptHash);
                hCryptHash = IntPtr.Zero;
            }

            // Release handles
            if (hCryptProvider != IntPtr.Zero)
            {
                CryptReleaseContext(hCryptProvider, 0);
                hCryptProvider = IntPtr.Zero;
            }
            return success;
        }
        #endregion
    }
}
