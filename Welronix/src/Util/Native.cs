namespace Welronix.Util.Native
{
	/// <summary>
	/// dwLogonType values of advapi32 LogonUser.
	/// </summary>
	public enum LogonType
	{
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NETWORK = 3,
		LOGON32_LOGON_BATCH = 4,
		LOGON32_LOGON_SERVICE = 5,
		LOGON32_LOGON_UNLOCK = 7,
		LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
		LOGON32_LOGON_NEW_CREDENTIALS = 9
	}

	/// <summary>
	/// dwLogonProvider values of advapi32 LogonUser.
	/// </summary>
	public enum LogonProvider
	{
		LOGON32_PROVIDER_DEFAULT = 0,
		LOGON32_PROVIDER_WINNT35 = 1,
		LOGON32_PROVIDER_WINNT40 = 2,
		LOGON32_PROVIDER_WINNT50 = 3
	}

	/// <summary>
	/// The built-in Windows accounts ImpersonateUtil can log on as.
	/// </summary>
	public enum BuiltinUser
	{
		System,
		LocalService,
		NetworkService
	}

	/// <summary>
	/// Win32 error codes (GetLastError) that LogonUser failures are told apart by.
	/// </summary>
	public enum Win32ErrorCode
	{
		FailedLogon = 1326,
		UserLacksLogonRight = 1385
	}
}
