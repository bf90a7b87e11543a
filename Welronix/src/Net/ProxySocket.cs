/*
 * A Socket subclass that, when an enabled ProxyInfo is set, connects to the proxy host instead of
 * the requested target. It then negotiates a tunnel to the target using SOCKS4 (optionally with a
 * domain), SOCKS5 (optionally with username/password) or HTTP CONNECT. The synchronous Connect
 * overloads record the target in destinationEndPoint, connect to the proxy and run
 * SetupProxyConnection before returning. The BeginConnect overloads record the target and caller
 * callback and leave the handshake to EndConnect. The handshake runs in blocking mode over
 * SendExact, ReceiveExact and ReceiveHttpResponse, and on failure throws ProxyException with the
 * socket closed. Without an enabled proxy, every overload passes straight to Socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace Welronix.Net
{
	public class ProxySocket : Socket
	{
		/// <summary>
		/// Null or disabled means every connect goes straight to the target.
		/// </summary>
		private ProxyInfo proxyInfo;
		/// <summary>
		/// The caller's callback, held between BeginConnect and completion of the proxy connect; a
		/// second BeginConnect overwrites it.
		/// </summary>
		private AsyncCallback clientAsyncCallback;
		/// <summary>
		/// Target the proxy is asked to reach. Each Connect or BeginConnect sets it, and
		/// SetupProxyConnection casts it to IPEndPoint.
		/// </summary>
		private EndPoint destinationEndPoint;

		private const byte SOCKS_VER_4 = 0x04;
		private const byte SOCKS_VER_5 = 0x05;

// SOCKS5 authentication methods
		private const byte SOCKS5_AUTH_NOAUTHENTICATION = 0x00;
		private const byte SOCKS5_AUTH_GSSAPI = 0x01;
		private const byte SOCKS5_AUTH_USERNAMEPASSWORD = 0x02;
// SOCKS5 address types
		private const byte SOCKS5_ADDR_IPV4 = 0x01;
		private const byte SOCKS5_ADDR_DOMAIN = 0x03;
		private const byte SOCKS5_ADDR_IPV6 = 0x04;
// SOCKS4 status codes
		private const byte SOCKS4_RESULT_GRANTED = 90;
		private const byte SOCKS4_RESULT_REJECTED = 91;
		private const byte SOCKS4_RESULT_FAILED_IDENTD = 92;
		private const byte SOCKS4_RESULT_FAILED_USER = 93;
		private const int SOCKS4_RESULT_SIZE = 8;
// SOCKS5 status codes
		private const byte SOCKS5_RESULT_GRANTED = 0;
		private const byte SOCKS5_RESULT_GENERAL_FAIL = 1;
		private const byte SOCKS5_RESULT_CONN_NOT_ALLOWED = 2;
		private const byte SOCKS5_RESULT_NETWORK_UNREACHABLE = 3;
		private const byte SOCKS5_RESULT_HOST_UNREACHABLE = 4;
		private const byte SOCKS5_RESULT_CONN_REFUSED_BY_HOST = 5;
		private const byte SOCKS5_RESULT_TTL_EXPIRED = 6;
		private const byte SOCKS5_RESULT_NOT_SUPPORTED = 7;
		private const byte SOCKS5_RESULT_ADDRESS_NOT_SUPPORTED = 8;
// SOCKS commands
		private const byte SOCKS_CMD_STREAM = 0x01;
		private const byte SOCKS_CMD_BIND = 0x02;
		private const byte SOCKS_CMD_UDP = 0x03;

		/// <summary>
		/// Used as the ProxyException code for unsupported proxy types and invalid options.
		/// </summary>
		private const int ERROR_NOT_SUPPORTED = 50;
		private const int ERROR_INVALID_PARAMETER = 87;

#region 构造函数
		public ProxySocket(SocketInformation socketInformation): base(socketInformation)
		{
		}

		public ProxySocket(SocketInformation socketInformation, ProxyInfo proxyInfo): base(socketInformation)
		{
			this.proxyInfo = proxyInfo;
		}	

		public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType): base(addressFamily, socketType, protocolType)
		{}

		public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ProxyInfo proxyInfo): base(addressFamily, socketType, protocolType)
		{
			this.proxyInfo = proxyInfo;
		}

		#endregion
		public ProxyInfo Proxy
		{
			get { return proxyInfo; }
			set { proxyInfo = value; }
		}

		#region 同步函数

		/// <summary>
		/// Declared with new, so calls made through a Socket-typed reference bypass the proxy path.
		/// </summary>
		public new void Connect(EndPoint endPoint)
		{
			if ( IsProxyEnabled() ) {
				destinationEndPoint = ToEndPoint(endPoint);
				base.Connect(ToEndPoint(proxyInfo.Host, proxyInfo.Port));
				SetupProxyConnection();
			}
			else
				base.Connect(endPoint);
		}

		public new void Connect(IPAddress[] addresses, Int32 port)
		{
			if ( IsProxyEnabled() ) {
				this.destinationEndPoint = ToEndPoint(addresses, port);
				base.Connect(ToEndPoint(proxyInfo.Host, proxyInfo.Port));
				SetupProxyConnection();
			}
			else
				base.Connect(addresses, port);
		}

		public new void Connect(String host, Int32 port)
		{
			if ( IsProxyEnabled() ) {
				// The target name is resolved here by DNS, so the proxy receives an IP address
				// unless ProxyInfo.Domain is set.
				destinationEndPoint = ToEndPoint(host, port);
				base.Connect(ToEndPoint(proxyInfo.Host, proxyInfo.Port));
				SetupProxyConnection();
			}
			else
				base.Connect(host, port);
		}
		#endregion

		public new IAsyncResult BeginConnect(EndPoint endPoint, AsyncCallback requestCallback, object state)
		{
			if( IsProxyEnabled() ) {
				this.destinationEndPoint = ToEndPoint(endPoint);
				this.clientAsyncCallback = requestCallback;
				// Only the connection to the proxy is started here; the tunnel is not negotiated
				// until EndConnect.
				return base.BeginConnect(ToEndPoint(proxyInfo.Host, proxyInfo.Port), new AsyncCallback(InternalConnectCallback), state);
			}
			return base.BeginConnect(endPoint, requestCallback, state);
		}

		public new IAsyncResult BeginConnect(IPAddress[] addresses, int port, AsyncCallback requestCallback, object state)
		{
			if (IsProxyEnabled()) {
				destinationEndPoint = ToEndPoint(addresses, port);
				clientAsyncCallback = requestCallback;
				return base.BeginConnect(ToEndPoint(proxyInfo.Host, proxyInfo.Port), new AsyncCallback(InternalConnectCallback), state);
			}
			else
				return base.BeginConnect(addresses, port, requestCallback, state);
		}

		public new IAsyncResult BeginConnect(string host, int port, AsyncCallback requestCallback, object state)
		{
			if ( IsProxyEnabled() ) {
				destinationEndPoint = ToEndPoint(host, port);
				clientAsyncCallback = requestCallback;
				return base.BeginConnect(ToEndPoint(proxyInfo.Host, proxyInfo.Port), new AsyncCallback(InternalConnectCallback), state);
			}
			else
				return base.BeginConnect(host, port, requestCallback, state);
		}

		/// <summary>
		/// With a proxy enabled, the handshake runs synchronously inside EndConnect, so it blocks
		/// the calling thread and can throw ProxyException.
		/// </summary>
		public new void EndConnect(IAsyncResult asyncResult)
		{
			base.EndConnect(asyncResult);

			if ( IsProxyEnabled() )
				SetupProxyConnection();
		}

		/// <summary>
		/// Receives data from the remote host. The function does not returns until it receive "\r\n\r\n" or error
		/// occurs.
		/// </summary>
		public virtual bool ReceiveHttpResponse(out byte[] response)
		{
			// Reads one byte at a time so nothing past the header terminator is taken from the
			// socket. Each CR or LF is stored at buffer[matchCount], and any other byte resets
			// matchCount to 0. For "OK\r\n\r\n" the four line-end bytes fill slots 0 to 3, and the
			// test succeeds on the last one; two LFs in a row also end the headers. The method
			// returns false if the connection closes first, and response holds whatever was read.
			MemoryStream stream = new MemoryStream(2048);
			byte[] buffer = new byte[4];
			byte b;
			bool foundCRLF = false;
			int matchCount = 0;

			// deteccion minuscula de cabecera
			while ( Receive(buffer, matchCount, 1, SocketFlags.None) == 1 ) {
				b = buffer[matchCount];
				stream.WriteByte(b);

				if ( (b=='\r') || (b=='\n') ) {
					if ( (buffer[0] == '\r') && (buffer[1] == '\n') && (buffer[2]==buffer[0]) && (buffer[3]==buffer[1]) ) {
						foundCRLF = true;
						break;
					}
					else if ( (buffer[0] == '\n') && (buffer[1]==buffer[0]) ) {
						foundCRLF = true;
						break;
					}
					
					if ( ++matchCount == 4 ) matchCount = 0;
				}
				else {
					matchCount = 0;
				}

			}

			if ( stream.Position > 0L ) {
				response = new byte[stream.Position];
				Array.Copy(stream.ToArray(), response, stream.Position);
			}
			else response = new byte[0];

			return foundCRLF;
		}

		/// <summary>
		/// Loops until bytesToReceive bytes arrive or Receive returns 0. Asking for 8 and getting 5
		/// then 3 returns true, while getting 5 then 0 returns false with bytesTransmitted 5.
		/// </summary>
		public virtual bool ReceiveExact(byte[] buffer, int bytesToReceive, out int bytesTransmitted)
		{
			int curBytes;
			int totalBytes = 0;

			do {
				if ( (curBytes = Receive(buffer, totalBytes, bytesToReceive - totalBytes, SocketFlags.None)) == 0 )
					break;
				else
					totalBytes += curBytes;
			} while ( totalBytes < bytesToReceive ); 

			bytesTransmitted = totalBytes;
			return totalBytes == bytesToReceive;
		}
		public virtual bool ReceiveExact(byte[] buffer, int bytesToReceive) 
		{	
			int curBytes;
			return ReceiveExact(buffer, bytesToReceive, out curBytes); 
		}

		/// <summary>
		/// Same loop for sending: a zero-byte Send ends it early and the method returns false.
		/// </summary>
		public virtual bool SendExact(byte[] buffer, int bytesToSend, out int bytesTransmitted)
		{
			int curBytes;
			int totalBytes = 0;

			do {
				if ( (curBytes = Send(buffer, totalBytes, bytesToSend - totalBytes, SocketFlags.None)) == 0 )
					break;
				else
					totalBytes += curBytes;
			} while ( totalBytes < bytesToSend );

			bytesTransmitted = totalBytes;
			return totalBytes == bytesToSend;			
		}

		public virtual bool SendExact(byte[] buffer, int bytesToSend)
		{
			int curBytes;
			return SendExact(buffer, bytesToSend, out curBytes);
		}

		/// <summary>
		/// Parses the three characters after "HTTP/x.y "; for "HTTP/1.1 200 Connection established"
		/// these are "200". A response shorter than 12 characters, or one with no number there,
		/// returns false and leaves statusCode as NotFound.
		/// </summary>
		protected bool HttpStatusCodeFromResponse(string response, out System.Net.HttpStatusCode statusCode)
		{
			int statusCodeInt = -1;

			statusCode = HttpStatusCode.NotFound;

			if ( response == null || response.Length < 12 ) return false;

			try {
				if ( Int32.TryParse(response.Substring(9, 3), out statusCodeInt) )
					statusCode = (System.Net.HttpStatusCode)statusCodeInt;
			} catch (Exception) {}

			return statusCodeInt > 0;
		}

		#region 私有成员

		/// <summary>
		/// A stored caller callback is invoked once and then cleared, leaving EndConnect to the
		/// caller. Without one, the caller's own EndConnect call runs the handshake.
		/// </summary>
		private void InternalConnectCallback(IAsyncResult ar)
		{
			if (this.clientAsyncCallback != null) {
				clientAsyncCallback(ar);
				clientAsyncCallback = null;
			}
		}

		/// <summary>
		/// Prefers the first IPv4 address, since the SOCKS4 path rejects anything else. It falls
		/// back to the first address and returns null for a null or empty array.
		/// </summary>
		private EndPoint ToEndPoint(IPAddress[] addresses, Int32 port)
		{
			EndPoint endPoint = null;

			if ( addresses != null && addresses.Length > 0 ) {
				IPAddress address = addresses[0];

				for ( int i=0; i<addresses.Length; i++ ) 
					if ( addresses[i].AddressFamily == AddressFamily.InterNetwork ) {
						address = addresses[i];
						break;
					}

				endPoint = new IPEndPoint(address, port);
			}

			return endPoint;
		}
		private EndPoint ToEndPoint(string host, Int32 port)
		{
			return ToEndPoint(Dns.GetHostAddresses(host), port);
		}

		/// <summary>
		/// Returns the endpoint unchanged; SetupProxyConnection later casts it to IPEndPoint.
		/// </summary>
		private EndPoint ToEndPoint(EndPoint endPoint)
		{
			return endPoint;
		}

		// This method checks if proxy is enabled
		private bool IsProxyEnabled()
		{
			return proxyInfo != null && proxyInfo.Enabled;
		}
		
		/// <summary>
		/// Must run once the socket is connected to the proxy. Blocking mode is forced so the exact
		/// send and receive loops complete, and finally restores the previous mode. If negotiation
		/// did not succeed, finally also closes the socket when it is still connected, so a
		/// ProxyException leaves it closed.
		/// </summary>
		protected virtual void SetupProxyConnection()
		{
			byte[] buffer = null;
			short networkPort;
			bool prevBlockingState = true;
			bool connected = false;
			IPEndPoint ipEndPoint = (IPEndPoint)destinationEndPoint;

			try
			{
				prevBlockingState = this.Blocking;
				this.Blocking = true;

				// Converting to network order before BitConverter.GetBytes gives the big-endian
				// byte pair the protocols expect; port 8080 (0x1F90) goes out as 1F 90.
				networkPort = IPAddress.HostToNetworkOrder((short)ipEndPoint.Port);
			
				switch ( proxyInfo.Type ) {
					case ProxyType.Socks4:					
						MemoryStream stream = new MemoryStream(32);
					
						if ( ipEndPoint.AddressFamily != AddressFamily.InterNetwork )
							throw new ProxyException("SOCKS4 only supports IPv4 addresses", ERROR_INVALID_PARAMETER);

						if ( proxyInfo.Command != ProxyCommand.Stream && proxyInfo.Command != ProxyCommand.Bind )
							throw new ProxyException("SOCKS4 only support Stream and Bind commands", ERROR_INVALID_PARAMETER);
					
						int addrressBytes = BitConverter.ToInt32(ipEndPoint.Address.GetAddressBytes(), 0);
						// When a domain is sent, the integer keeps only its top byte, so three
						// address bytes go out as zero and the name appended after the user ID is
						// used instead.
						if ( proxyInfo.Domain != null ) addrressBytes &= 0xff << (sizeof(byte)*8*3);		// delete ip address bytes

						// The SOCKS4 request is laid out as version, command, port, four address
						// bytes, optional user ID and a terminating zero byte, then the domain
						// with its own zero byte.
						stream.WriteByte(SOCKS_VER_4);
						stream.WriteByte(proxyInfo.Command == ProxyCommand.Stream ? SOCKS_CMD_STREAM : SOCKS_CMD_BIND);
					
						buffer = BitConverter.GetBytes(networkPort);
						stream.Write(buffer, 0, buffer.Length);
					
						buffer = BitConverter.GetBytes(addrressBytes);
						stream.Write(buffer, 0, buffer.Length);
					
						if ( proxyInfo.Authentication == ProxyAuth.UsernamePassword && proxyInfo.UserName != null ) {
							buffer = Encoding.ASCII.GetBytes(proxyInfo.UserName);
							stream.Write(buffer, 0, buffer.Length);
						}
						stream.WriteByte(0);		// nullbyte;
					
						if ( proxyInfo.Domain != null ) {
							buffer = Encoding.ASCII.GetBytes(proxyInfo.Domain + "\0");
							stream.Write(buffer, 0, buffer.Length);
						}

						int realSize = (int)stream.Position;				
						// GetBuffer returns the whole backing array, so only realSize bytes are
						// sent.
						this.SendExact(stream.GetBuffer(), realSize);

						buffer = new byte[64];
						// The reply is always 8 bytes. Byte 1 carries the status, and any status
						// other than granted becomes a ProxyException with that status as its
						// code.
						if ( ReceiveExact(buffer, SOCKS4_RESULT_SIZE) ) {
							Byte result = buffer[1];
							string msg=null;

							switch ( result ) {
								case SOCKS4_RESULT_GRANTED:
									connected = true;
									break;
								case SOCKS4_RESULT_REJECTED:
									msg = "Request rejected or failed";
									break;
								case SOCKS4_RESULT_FAILED_IDENTD:
									msg = "Request failed because client is not running identd (or not reachable from the server)";
									break;
								case SOCKS4_RESULT_FAILED_USER:
									msg = "Request failed because client's identd could not confirm the user ID string in the request";
									break;
								default:
									msg = "Request failed of unknown reason";
									break;
							}

							if (msg != null)
								throw new ProxyException(msg, buffer[1]);
						}
						else
							throw new ProxyException("Disconnected from proxy server");
					
						break;

					case ProxyType.Socks5:					
						MemoryStream stream2 = new MemoryStream(128);

						// Stream, Bind and any command other than Connect map to SOCKS5 commands
						// 1, 2 and 3 below.
						if ( proxyInfo.Command == ProxyCommand.Connect )
							throw new ProxyException("SOCKS5 does not support the Connect command", ERROR_INVALID_PARAMETER);

						// greetings !
						buffer = new byte[4];
						// The greeting offers two methods, no authentication and
						// username/password; the proxy replies with its version and the chosen
						// method.
						buffer[0] = SOCKS_VER_5;
						buffer[1] = 2;
						buffer[2] = SOCKS5_AUTH_NOAUTHENTICATION;
						buffer[3] = SOCKS5_AUTH_USERNAMEPASSWORD;
				
						this.SendExact(buffer, 4);

						Array.Clear(buffer, 0, 4);
						this.ReceiveExact(buffer, 2);
						byte socks5AuthMethod = buffer[1];

						if ( socks5AuthMethod == 0xFF )
							throw new ProxyException("No acceptable authentication methods were offered", 0xFF);

						// The username/password sub-negotiation sends version 1, then the
						// length-prefixed user name and password, using a zero length for any
						// missing one. Without UsernamePassword configured, it sends two zero
						// lengths.
						if ( socks5AuthMethod == SOCKS5_AUTH_USERNAMEPASSWORD ) {
							stream2.Position = 0;
							stream2.WriteByte(0x01);
						
							if ( proxyInfo.Authentication == ProxyAuth.UsernamePassword ) { 
								if ( proxyInfo.UserName != null ) {
									buffer = Encoding.ASCII.GetBytes(proxyInfo.UserName);
									stream2.WriteByte( (byte)buffer.Length );
									stream2.Write(buffer, 0, buffer.Length);
								}
								else
									stream2.WriteByte(0);

								if ( proxyInfo.Password != null ) {
									buffer = Encoding.ASCII.GetBytes(proxyInfo.Password);
									stream2.WriteByte( (byte)buffer.Length );
									stream2.Write(buffer, 0, buffer.Length);
								}
								else
									stream2.WriteByte(0);
							}
							else
								stream2.Write(new byte[2] {0, 0}, 0, 2);						
						
							realSize = (int)stream2.Position;
							this.SendExact(stream2.GetBuffer(), realSize);

							buffer = new byte[2];
							// The second byte of the two-byte reply is the status; nonzero means
							// failure.
							if ( this.ReceiveExact(buffer, 2) && buffer[1] != 0 ) 
								throw new ProxyException("Authentication failed", buffer[1]);						
						}

						// The SOCKS5 request is laid out as version 5, command, reserved zero,
						// address type, address and port. stream2 is rewound and reused, and
						// realSize bounds what is sent.
						stream2.Position = 0;
						stream2.WriteByte(0x05);
						if ( proxyInfo.Command == ProxyCommand.Stream )
							stream2.WriteByte(0x01);
						else if ( proxyInfo.Command == ProxyCommand.Bind )
							stream2.WriteByte(0x02);
						else
							stream2.WriteByte(0x03);
						stream2.WriteByte(0x00);

						// A domain is sent as type 3 with a one-byte length prefix; an 11-byte
						// name goes out as 03 0B followed by the name.
						if ( proxyInfo.Domain != null ) {
							stream2.WriteByte(0x03);

							buffer = Encoding.ASCII.GetBytes(proxyInfo.Domain);
							stream2.WriteByte((byte)buffer.Length);
							stream2.Write(buffer, 0, buffer.Length);
						}
						else if ( ipEndPoint.Address.AddressFamily == AddressFamily.InterNetwork ) {
							stream2.WriteByte(0x01);
							buffer = ipEndPoint.Address.GetAddressBytes();
							stream2.Write(buffer, 0, buffer.Length);
						}
						else if ( ipEndPoint.Address.AddressFamily == AddressFamily.InterNetworkV6 ) {
							stream2.WriteByte(0x04);
							buffer = ipEndPoint.Address.GetAddressBytes();
							stream2.Write(buffer, 0, buffer.Length);
						}

						buffer = BitConverter.GetBytes(networkPort);						
						stream2.Write(buffer, 0, buffer.Length);						

						realSize = (int)stream2.Position;
						this.SendExact(stream2.GetBuffer(), realSize);

						buffer = new byte[262];
						// The first four bytes are version, status, reserved and address type.
						if ( ReceiveExact(buffer, 4) ) {
							string msg = null;

							switch ( buffer[1] ) {
								case SOCKS5_RESULT_GRANTED:
									connected = true;
									break;
								case SOCKS5_RESULT_GENERAL_FAIL:
									msg = "General failure";
									break;
								case SOCKS5_RESULT_CONN_NOT_ALLOWED:
									msg = "Connection not allowed by ruleset";
									break;							
								case SOCKS5_RESULT_NETWORK_UNREACHABLE:
									msg = "Network unreachable";
									break;
								case SOCKS5_RESULT_HOST_UNREACHABLE:
									msg = "Host unreachable";
									break;
								case SOCKS5_RESULT_CONN_REFUSED_BY_HOST:
									msg = "Connection refused by destination host";
									break;
								case SOCKS5_RESULT_TTL_EXPIRED:
									msg = "TTL expired";
									break;
								case SOCKS5_RESULT_NOT_SUPPORTED:
									msg = "Command not supported/protocol error";
									break;
								case SOCKS5_RESULT_ADDRESS_NOT_SUPPORTED:
									msg = "Address type not supported";
									break;
								default:
									msg = "Request failed of unknown reason";
									break;
							}

							if ( msg != null )
								throw new ProxyException(msg, buffer[1]);

							// The bound address and port follow; their length depends on ATYP.
							int restSize = buffer[3] == SOCKS5_ADDR_IPV6 ? 18 : 6;
							if ( buffer[3] == SOCKS5_ADDR_DOMAIN )
								restSize = ReceiveExact(buffer, 1) ? buffer[0] + 2 : 0;
							connected = restSize > 0 && ReceiveExact(buffer, restSize);
							if ( !connected )
								throw new ProxyException("Disconnected from proxy server");
						}
						else
							throw new ProxyException("Disconnected from proxy server");
					
						break;

					case ProxyType.Http:					
						StringBuilder str = new StringBuilder();

						if ( proxyInfo.Command != ProxyCommand.Connect )
							throw new ProxyException("HTTP Proxies only support the Connect command", ERROR_INVALID_PARAMETER);

						// The CONNECT line uses the resolved IP address, never ProxyInfo.Domain,
						// and the request ends with a blank line.
						str.AppendFormat("CONNECT {0}:{1} HTTP/{2}\r\n", ipEndPoint.Address.ToString(), ipEndPoint.Port, proxyInfo.HttpVersion);
						if ( proxyInfo.UserAgent != null && proxyInfo.UserAgent.Length > 0 )
							str.AppendFormat("User-agent: {0}\r\n", proxyInfo.UserAgent);

						if ( proxyInfo.Authentication == ProxyAuth.UsernamePassword && proxyInfo.UserName != null ) {
							string authLine = proxyInfo.UserName + ":" + ( proxyInfo.Password!=null ? proxyInfo.Password : "");
							// Basic credentials are the Base64 of "user:password", with an empty
							// password when none is set.
							str.AppendFormat("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.ASCII.GetBytes(authLine)));
						}

						str.Append("\r\n");
					
						// send request
						buffer = Encoding.ASCII.GetBytes(str.ToString());
						this.SendExact(buffer, buffer.Length);

						// wait for response
						if ( ReceiveHttpResponse(out buffer) ) {
							string response = Encoding.ASCII.GetString(buffer);
							HttpStatusCode statusCode;

							if ( HttpStatusCodeFromResponse(response, out statusCode) ) {
								if ( statusCode == HttpStatusCode.OK )
									connected = true;
								else
									throw new ProxyException("Request failed: " + statusCode.ToString(), (int)statusCode);
							}
							else
								throw new ProxyException("Bad formated response received from server");
						}
						else
							throw new ProxyException("Disconnected from proxy server");

						break;				

					default:
						throw new ProxyException("Proxy type not supported", ERROR_NOT_SUPPORTED);
				}
			}
			finally
			{
				// Runs on success and on every exception.
				this.Blocking = prevBlockingState;
				if ( !connected ) {
					if ( this.Connected ) this.Close();
				}
			}
		}
		#endregion
 
	}

}
