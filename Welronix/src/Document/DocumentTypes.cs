using System;

namespace Welronix.Document
{
	/// <summary>
	/// What DocumentInfo.Data holds: an XmlDocument, a string or a byte array. Stored in the
	/// document header as uint.
	/// </summary>
	public enum DocumentType
	{
		documentTypeXml,
		documentTypeText,
		documentTypeBinary
	}

	/// <summary>
	/// Reason of a DocumentServiceException.
	/// </summary>
	public enum DocumentServiceCodes
	{
		Error,
		FileNotFound,
		KeyRequired,
		ChecksumFailed
	}

	[Flags]
	public enum DocumentFlags
	{
		documentFlagNone = 0x00,
		documentFlagEncrypted = 0x01,
		documentFlagForceNoEncryption = 0x02
	}
}
