using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Welronix.SyncML.Elements;
using Welronix.Common;

namespace Welronix.SyncML
{
    /// <summary>
    /// Class for keeping track of a server's name
    /// </summary>
    public class SyncMLServer
    {
        /// <summary>
        /// Name throws until Initialize has run, so a null name read never goes unnoticed; a null
        /// passed to Initialize is still accepted.
        /// </summary>
        private static bool initialized = false;
        private static String serverName = null;
        /// <summary>
        /// Default session timeout in seconds; it has no lower or upper bound.
        /// </summary>
        private static int sessionTimeout = 50; // in seconds

        public static string Name 
        {
            get
            {
                if (!initialized)
                {
                    throw new SyncMLException("SyncML server is not initialized");
                }
                return serverName;
            }
            private set 
            {
                serverName = value;
            }

        }

        public static int SessionTimeout
        {
            get
            {
                return sessionTimeout;
            }
            set
            {
                sessionTimeout = value;
            }

        }

        /// <summary>
        /// May be called again to change the name; state is static and shared across the process.
        /// </summary>
        public static void Initialize(string serverName)
        {
            Name = serverName;
            initialized = true;
        }

        private SyncMLServer()
        {
        }
    }

    public class SyncMLUtil
    {
        private SyncMLUtil()
        {
        }

        /// <summary>
        /// The no-trigger form, used for credential and header digests.
        /// </summary>
        public static byte[] CreateMD5Digest(
            String userName, String secret,
            byte[] nonce)
        {
            return CreateMD5Digest(userName, secret, nonce, null);
        }

        /// <summary>
        /// Digest = MD5(B64(MD5(user:secret)) ":" nonce [":" B64(MD5(trigger))]); the nonce bytes
        /// go in raw, not Base64.
        /// </summary>
        public static byte[] CreateMD5Digest(
            String userName, String secret, 
            byte[] nonce, byte[] trigger)
        {
            MemoryStream md5InputMemStream = new MemoryStream();
            MD5 md5 = MD5.Create();

            // The hash is Base64-encoded before use, so the first part is always 24 ASCII
            // characters.
            String base64UserPass = Convert.ToBase64String(
                md5.ComputeHash(Encoding.UTF8.GetBytes(userName + ":" + secret)));

            byte[] base64UserPassBytes = Encoding.UTF8.GetBytes(base64UserPass);

            // base64UserPass
            md5InputMemStream.Write(base64UserPassBytes, 0, base64UserPassBytes.Length);

            // ':'
            md5InputMemStream.WriteByte((byte)':');

            // nonce
            // according to SyncML 1.0.1 spec, if nonce is empty,
            // then it means a byte with value '0'
            if (nonce == null)
            {
                // A null nonce becomes one zero byte; an empty array adds nothing, so the two give
                // different digests.
                nonce = new byte[1];
                nonce[0] = 0;

            }
            md5InputMemStream.Write(nonce, 0, nonce.Length);

            // trigger
            if (trigger != null)
            {
                // ':'
                md5InputMemStream.WriteByte((byte)':');

                // The trigger is hashed and Base64-encoded like the user part, adding a further 24
                // characters after the colon.
                base64UserPass = Convert.ToBase64String(
                    md5.ComputeHash(trigger));

                base64UserPassBytes = Encoding.UTF8.GetBytes(base64UserPass);

                md5InputMemStream.Write(base64UserPassBytes, 0, base64UserPassBytes.Length);
            }

            // final part
            base64UserPassBytes = md5InputMemStream.ToArray();
            // A 16-byte MD5 result, the size the push layout below relies on.
            return md5.ComputeHash(base64UserPassBytes);
        }

        /// <summary>
        /// Creates a SyncMLWapPush package which can be used to start a session based
        /// on the SyncMLNotification protocol 1.2 uses http/tcp post instead
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="secret"></param>
        /// <param name="nonce"></param>
        /// <returns></returns>
        public static byte[] CreateNotificationWapPush(String userName, String secret, byte[] nonce)
        {
            // The body is the user name in UTF-8; multi-byte characters make its byte length
            // larger than its character count.
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(userName);
            byte[] md5Bytes = null;
            byte[] bodyAndUserNameBytes = null;
            byte[] wapPushHeadersBytes = null;
            byte[] wapPushBytes = null;

            MemoryStream ms = new MemoryStream();

            ms.WriteByte((byte)0x01); // version
            ms.WriteByte((byte)0x06); // 06 push PDU, 07 confirmed push PDU
            ms.WriteByte((byte)0x03); // content type

            // content type, application/vnd.syncml.notification = 0xC4AF87
            ms.WriteByte((byte)0xC4);
            ms.WriteByte((byte)0xAF);
            ms.WriteByte((byte)0x87);
            // Fixed headers of six bytes that precede the digest in the output.
            wapPushHeadersBytes = ms.ToArray();

            MemoryStream ms2 = new MemoryStream();

            // Port number
            UInt16 portNumber = 0x02D8;
            // Written big-endian, high byte first.
            ms2.WriteByte((byte)((portNumber >> 8) & 0x00FF));
            ms2.WriteByte((byte)(portNumber & 0x00FF));

            // Bearer options
            ms2.WriteByte((byte)0x00); // app port addressing scheme 16 bit, no other options

            // Authenticate options
            ms2.WriteByte((byte)0x00); // 0x00 no authentican , 0x80 authenticate
            ms2.WriteByte((byte)0x00);

            // Headers
            ms2.WriteByte((byte)0x30); // as specified by SyncmL, no build version

            // Handshake indicator buffer
            ms2.WriteByte((byte)0x31);
            // The length fits in one byte, so a user name longer than 255 UTF-8 bytes wraps around
            // here while all bytes are still written.
            ms2.WriteByte((byte)bodyBytes.Length); // always equal the userName length in bytes
            ms2.Write(bodyBytes, 0, bodyBytes.Length);

            bodyAndUserNameBytes = ms2.ToArray();

            // The digest covers the body bytes but not the fixed headers, so changing the body
            // changes the digest.
            md5Bytes = SyncMLUtil.CreateMD5Digest(userName, secret, nonce, bodyAndUserNameBytes);

            // connect all bytes into the final package
            wapPushBytes = new byte[wapPushHeadersBytes.Length + md5Bytes.Length + bodyAndUserNameBytes.Length];
            Array.Copy(wapPushHeadersBytes, wapPushBytes, wapPushHeadersBytes.Length);
            Array.Copy(md5Bytes, 0, wapPushBytes, wapPushHeadersBytes.Length, md5Bytes.Length);
            Array.Copy(bodyAndUserNameBytes, 0, wapPushBytes, wapPushHeadersBytes.Length + md5Bytes.Length, bodyAndUserNameBytes.Length);

            return wapPushBytes;
        }

        /// <summary>
        /// Parses and discards the detected type.
        /// </summary>
        public static String ParseSyncMLDevId(String devId)
        {
            DevIdType type;
            return ParseSyncMLDevId(devId, out type);
        }

        /// <summary>
        /// Parses a SyncMLDevID based on the three formats which exists: IMEI, ESN and GUID and
        /// returns a handy devId
        /// </summary>
        /// <param name="devId"></param>
        /// <returns></returns>
        public static String ParseSyncMLDevId(String devId, out DevIdType devIdType)
        {
            // Prefixes match without regard to case; a null devId throws.
            if (devId.StartsWith("IMEI:", StringComparison.InvariantCultureIgnoreCase))
            {
                devId = devId.Substring("IMEI:".Length);
                devIdType = DevIdType.IMEI;
            }
            else if (devId.StartsWith("ESN:", StringComparison.InvariantCultureIgnoreCase))
            {
                devId = devId.Substring("ESN:".Length);
                devIdType = DevIdType.ESN;
            }
            else if (devId.StartsWith("urn:", StringComparison.InvariantCultureIgnoreCase))
            {
                // For "urn:" ids everything up to and including the next colon after the prefix is
                // dropped, so "urn:uuid:ABC" gives "ABC".
                char[] chars = devId.ToCharArray("urn:".Length, devId.Length - "urn:".Length);
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] == ':')
                    {
                        devId = new String(chars).Substring(i + 1);
                        break;
                    }
                }
                // With no further colon the id is returned whole, prefix included, yet still typed
                // GUID.
                devIdType = DevIdType.GUID;
            }
            else
            {
                // Unrecognized ids are returned unchanged.
                devIdType = DevIdType.Unknown;
            }
            
            return devId;
        }

        public static bool TryGetStatusCodeFromString(string statusString, out StatusCode statusCode)
        {
            statusCode = StatusCode.BadRequest;
            int statusInt;
            // At most three characters, so only values 0 to 999 (or short negatives) are parsed,
            // and only defined StatusCode values succeed.
            if(!String.IsNullOrEmpty(statusString) && statusString.Length <= 3
                && Int32.TryParse(statusString, out statusInt)
                && Enum.IsDefined(typeof(StatusCode), statusInt))
            {
                statusCode = (StatusCode)statusInt;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Given a URI to a management object the last part of the URI is returned
        /// For instance: ./DevDetail/VerDTD retuns VerDTD
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static String LastPartOfUri(string uri)
        {
            // No slash, null or empty input all give an empty string; a trailing slash also gives
            // empty.
            string ret = "";
            if (!String.IsNullOrEmpty(uri))
            {
                int index;
                if ((index = uri.LastIndexOf('/')) != -1)
                {
                    ret = uri.Substring(index + 1);
                }
            }
            return ret;
        }
    }
}
