using Welronix.SyncML.Elements;

namespace Welronix.SyncML
{
	/// <summary>
	/// SyncML element tags; the values are the WBXML tokens of code page 0
	/// (Wbxml/CodeSpaces/SyncML.cs). 0 means the name is not mapped.
	/// </summary>
	public enum SyncMLTag
	{
		Unknown = 0x00,
		RAW = Unknown,
		Add = 0x05,
		Alert = 0x06,
		Archive = 0x07,
		Atomic = 0x08,
		Chal = 0x09,
		Cmd = 0x0A,
		CmdID = 0x0B,
		CmdRef = 0x0C,
		Copy = 0x0D,
		Cred = 0x0E,
		Data = 0x0F,
		Delete = 0x10,
		Exec = 0x11,
		Final = 0x12,
		Get = 0x13,
		Item = 0x14,
		Lang = 0x15,
		LocName = 0x16,
		LocURI = 0x17,
		Map = 0x18,
		MapItem = 0x19,
		Meta = 0x1A,
		MsgID = 0x1B,
		MsgRef = 0x1C,
		NoResp = 0x1D,
		NoResults = 0x1E,
		Put = 0x1F,
		Replace = 0x20,
		RespURI = 0x21,
		Results = 0x22,
		Search = 0x23,
		Sequence = 0x24,
		SessionID = 0x25,
		SftDel = 0x26,
		Source = 0x27,
		SourceRef = 0x28,
		Status = 0x29,
		Sync = 0x2A,
		SyncBody = 0x2B,
		SyncHdr = 0x2C,
		SyncML = 0x2D,
		Target = 0x2E,
		TargetRef = 0x2F,
		VerDTD = 0x31,
		VerProto = 0x32,
		NumberOfChanges = 0x33,
		MoreData = 0x34,
		Field = 0x35,
		Filter = 0x36,
		Record = 0x37,
		FilterType = 0x38,
		SourceParent = 0x39,
		TargetParent = 0x3A,
		Move = 0x3B,
		Correlator = 0x3C
	}

	/// <summary>
	/// MetInf element tags; the values are the WBXML tokens of code page 1.
	/// </summary>
	public enum SyncMLMetaInf
	{
		Unknown = 0x00,
		Anchor = 0x05,
		EMI = 0x06,
		Format = 0x07,
		FreeID = 0x08,
		FreeMem = 0x09,
		Last = 0x0A,
		Mark = 0x0B,
		MaxMsgSize = 0x0C,
		Mem = 0x0D,
		MetInf = 0x0E,
		Next = 0x0F,
		NextNonce = 0x10,
		SharedMem = 0x11,
		Size = 0x12,
		Type = 0x13,
		Version = 0x14,
		MaxObjSize = 0x15,
		FieldLevel = 0x16
	}

	/// <summary>
	/// SyncML status codes, written as their number.
	/// </summary>
	public enum StatusCode
	{
		InProgress = 101,
		OK = 200,
		ItemAdded = 201,
		AcceptedForProcessing = 202,
		NonAuthoritativeResponse = 203,
		NoContent = 204,
		ResetContent = 205,
		PartialContent = 206,
		ConflictResolvedWithMerge = 207,
		ConflictResolvedWithClientsCommandWinning = 208,
		ConflictResolvedWithDuplicate = 209,
		DeleteWithoutArchive = 210,
		ItemNotDeleted = 211,
		AuthenticationAccepted = 212,
		ChunkedItemAccepted = 213,
		OperationCancelled = 214,
		NotExecuted = 215,
		AtomicRollbackOK = 216,
		MultipleChoices = 300,
		MovedPermanently = 301,
		Found = 302,
		SeeOther = 303,
		NotModified = 304,
		UseProxy = 305,
		BadRequest = 400,
		InvalidCredentials = 401,
		PaymentRequired = 402,
		Forbidden = 403,
		NotFound = 404,
		CommandNotAllowed = 405,
		OptionalFeatureNotSupported = 406,
		MissingCredentials = 407,
		RequestTimeout = 408,
		Conflict = 409,
		Gone = 410,
		SizeRequired = 411,
		IncompleteCommand = 412,
		RequestEntityTooLarge = 413,
		UriTooLong = 414,
		UnsupportedMediaTypeOrFormat = 415,
		RequestedSizeTooBig = 416,
		RetryLater = 417,
		AlreadyExists = 418,
		ConflictResolvedWithServerData = 419,
		DeviceFull = 420,
		UnknownSearchGrammar = 421,
		BadCgiScript = 422,
		SoftDeleteConflict = 423,
		SizeMismatch = 424,
		PermissionDenied = 425,
		PartialItemNotAccepted = 426,
		ItemNotEmpty = 427,
		MoveFailed = 428,
		CommandFailed = 500,
		CommandNotImplemented = 501,
		BadGateway = 502,
		ServiceUnavailable = 503,
		GatewayTimeout = 504,
		DtdVersionNotSupported = 505,
		ProcessingError = 506,
		AtomicFailed = 507,
		RefreshRequired = 508,
		DataStoreFailure = 510,
		ServerFailure = 511,
		SynchronizationFailed = 512,
		ProtocolVersionNotSupported = 513,
		OperationCancelledByServer = 514,
		AtomicRollbackFailed = 516,
		AtomicResponseTooLarge = 517
	}

	/// <summary>
	/// OMA-DM alert codes (the Data of an Alert command).
	/// </summary>
	public enum SyncMLAlertCode
	{
		Display = 1100,
		ContinueOrAbort = 1101,
		TextInput = 1102,
		SingleChoice = 1103,
		MultipleChoice = 1104,
		ServerInitiatedMgmt = 1200,
		ClientInitiatedMgmt = 1201,
		NextMessage = 1222,
		SessionAbort = 1223,
		ClientEvent = 1224,
		NoEndOfData = 1225,
		GenericAlert = 1226
	}

	/// <summary>
	/// How SyncMLPackage.AddCommand groups a command set.
	/// </summary>
	public enum SyncMLGrouping
	{
		None,
		Atomic,
		Sequence
	}

	/// <summary>
	/// Kind of device id SyncMLUtil.ParseSyncMLDevId found.
	/// </summary>
	public enum DevIdType
	{
		Unknown,
		IMEI,
		ESN,
		GUID
	}

	/// <summary>
	/// A session an ISyncMLSecurity authenticated a package into.
	/// </summary>
	public interface ISyncMLSession
	{
	}

	/// <summary>
	/// Authentication of SyncML packages, given to SyncMLPackage.CreateFromStream.
	/// </summary>
	public interface ISyncMLSecurity
	{
		bool AuthenticatePackage(SyncMLPackage package, bool clientInitiated, byte[] cred, out ISyncMLSession session);
		byte[] RequestMd5Digest(SyncMLPackage package, byte[] nextNonce, bool b);
	}

	/// <summary>
	/// The status part shared by SyncHdr and commands.
	/// </summary>
	public interface ISyncMLStatus
	{
		StatusCode StatusCode { get; set; }
		Status RequestStatusObject(int msgRef, int cmdId);
	}
}
