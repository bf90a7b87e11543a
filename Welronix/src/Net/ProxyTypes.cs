using System;
using System.Net.Sockets;

namespace Welronix.Net
{
	public enum ProxyType
	{
		Http,
		HTTP = Http,
		Socks4,
		Socks5
	}

	/// <summary>
	/// Connect is the HTTP CONNECT request; Stream and Bind are the SOCKS commands.
	/// </summary>
	public enum ProxyCommand
	{
		Connect,
		Stream,
		Bind
	}

	public enum ProxyAuth
	{
		None,
		UsernamePassword
	}

	/// <summary>
	/// A proxy refused or failed the request; ErrorCode is the proxy's status (or a Win32 error).
	/// </summary>
	public class ProxyException : Exception
	{
		public int ErrorCode { get; private set; }

		public ProxyException(string message) : base(message)
		{
		}

		public ProxyException(string message, int errorCode) : base(message)
		{
			ErrorCode = errorCode;
		}
	}

	/// <summary>
	/// Called by SocketSelectorMT when a watched socket can be read, can be written or failed.
	/// </summary>
	public interface ISocketHandler
	{
		void ReadyRead(Socket s);
		void ReadyWrite(Socket s);
		void ErrorState(Socket s);
	}
}
