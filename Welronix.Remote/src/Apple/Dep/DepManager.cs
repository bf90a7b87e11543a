/*
 * Talks to the DEP server over HTTP. Authenticate signs a session request with OAuth 1 and returns
 * the session token, and PerformCommand sends one command with that token in a header and returns
 * the JSON body. EstablishSession chains the two, fetching the account and wrapping it with the
 * token in a DepSession. Both entry points first check that a server URL and user agent are set,
 * and each request carries the protocol version header. Failures surface as DepException, with
 * server error strings mapped to DepError codes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Welronix.Remote.OAuth;

namespace Welronix.Remote.Apple.Dep
{
	public class DepManager
	{
		private const string XSERVER_PROTOCOL_VER_HEADER	= "X-Server-Protocol-Version";
		private const string X_ADM_AUTH_SESSION				= "X-ADM-Auth-Session";

		public string UserAgent				{ get; set; }
		public string ServerUrl				{ get; set; }
		public XServerProtocolVersion		ProtocolVersion { get; set; }

		/// <summary>
		/// The user agent starts empty, so it must be set through the property or a constructor
		/// before any call, or VerifySettings throws.
		/// </summary>
		public DepManager()
		{
			UserAgent = "";
			ProtocolVersion = XServerProtocolVersion.V3;
		}

		public DepManager( string serverUrl ) : this()
		{
			ServerUrl = serverUrl;
		}

		public DepManager( string serverUrl, string userAgent ) : this( serverUrl )
		{
			UserAgent = userAgent;
		}

		public DepSession EstablishSession( DepCredentials depCredentials )
		{
			string accessToken = Authenticate( depCredentials );
			// The token is used right away to fetch the account; a failure in either step
			// propagates as an exception and no session is created.
			DepAccount depAccount = new DepAccount( PerformCommand( DepCommand.Account, accessToken ) );
			return new DepSession( this, depAccount, accessToken );
		}

		public string Authenticate( DepCredentials depCredentials )
		{
			VerifySettings();

			OAuth1 oAuth1 = new OAuth1()
			{
				ConsumerKey			= depCredentials.ConsumerKey,
				ConsumerSecret		= depCredentials.ConsumerSecret,
				Token				= depCredentials.Token,
				TokenSecret			= depCredentials.TokenSecret,
				AuthUri				= ServerUrl + "/session",
				UserAgent			= UserAgent,
				EncodeSignature		= true
			};
			// The protocol version is sent as the enum's integer value, not its name.
			oAuth1.Headers.Add( XSERVER_PROTOCOL_VER_HEADER, Convert.ToString( (int)ProtocolVersion ) );

			return oAuth1.Authenticate();
		}

		public string PerformCommand( DepCommand depCommand, string accessToken )
		{
			return PerformCommand( depCommand, accessToken, null );
		}

		public string PerformCommand( DepCommand depCommand, string accessToken, string parameters )
		{
			HttpWebRequest httpWebRequest = null;
			HttpWebResponse httpWebResponse = null;
			// POST is the default; the switch below changes it to GET, PUT or DELETE for the
			// commands that need it.
			string method = "POST";

			VerifySettings();
			if ( String.IsNullOrEmpty( accessToken ) )
				throw new DepException( "An Access token must be provided to perform a DEP command" );

			string uriPath;
			switch ( depCommand )
			{
				case DepCommand.Account				: method = "GET"; uriPath = "account"; break;
				case DepCommand.Session				: method = "GET"; uriPath = "session"; break;
				case DepCommand.Devices				: uriPath = "server/devices"; break;
				case DepCommand.Sync				: uriPath = "devices/sync"; break;
				case DepCommand.DeviceDetails		: uriPath = "devices"; break;
				case DepCommand.Disown				: uriPath = "devices/disown"; break;
				case DepCommand.DefineProfile		: uriPath = "profile"; break;
				case DepCommand.AssignProfile		: method = "PUT"; uriPath = "profile/devices"; break;
				// FetchProfile puts the parameters into the query string, because GET requests
				// never get a body below.
				case DepCommand.FetchProfile		: method = "GET"; uriPath = "profile?" + parameters; break;
				case DepCommand.RemoveProfile		: method = "DELETE"; uriPath = "profile/devices"; break;
				default								: throw new DepException( "DEP command not supported" );
			}

			try
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create( ServerUrl + "/" + uriPath );
				httpWebRequest.Method = method;
				httpWebRequest.UserAgent = UserAgent;
				httpWebRequest.ContentType = "application/json;charset=UTF8";
				httpWebRequest.KeepAlive = true;
				httpWebRequest.Headers.Add( XSERVER_PROTOCOL_VER_HEADER, Convert.ToString( (int)ProtocolVersion ) );
				httpWebRequest.Headers.Add( X_ADM_AUTH_SESSION, accessToken );
				// A body is written only for non-GET methods with non-empty parameters.
				// ContentLength is set from the UTF-8 byte count before the request stream is
				// opened.
				if ( !method.Equals( "GET" ) && !String.IsNullOrEmpty( parameters ) )
				{
					Byte[] bytes = Encoding.UTF8.GetBytes( parameters );
					httpWebRequest.ContentLength = bytes.Length;
					Stream requestStream = httpWebRequest.GetRequestStream();
					requestStream.Write( bytes, 0, bytes.Length );
					requestStream.Close();
				}
				httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				if ( httpWebResponse.StatusCode == HttpStatusCode.OK )
				{
					// A 200 reply that is not JSON is rejected; this plain Exception is caught by
					// the general catch below and rethrown as a DepException with an Unknown
					// error.
					if ( !httpWebResponse.ContentType.StartsWith( "application/json" ) )
						throw new Exception( "Expected content type 'application/json' but got '" + httpWebResponse.ContentType + "'" );

					StreamReader streamReader = new StreamReader( httpWebResponse.GetResponseStream(), Encoding.UTF8 );
					string responseData = streamReader.ReadToEnd();
					return responseData;
				}
				else
					throw new Exception( "DEP Command failed - " + httpWebResponse.StatusCode + ": " + httpWebResponse.StatusDescription );
			}
			catch ( WebException webex )
			{
				// A WebException with no HTTP response, such as a connection failure, is wrapped
				// as it is. Otherwise the error body is read to find a DEP error code.
				HttpWebResponse errorResponse = webex.Response as HttpWebResponse;
				// Assigned so that the finally block also closes the error response.
				httpWebResponse = errorResponse;
				if ( errorResponse == null )
					throw new DepException( webex );
				DepError depError = DepError.Unknown;
				string errorMessage = "DEP Command failed: " + errorResponse.StatusDescription;
				string responseData = new StreamReader( errorResponse.GetResponseStream(), Encoding.UTF8 ).ReadToEnd();
				if ( !String.IsNullOrEmpty( responseData ) )
				{
					// Quotes are stripped so a JSON string body such as "NOT_FOUND" matches the
					// case labels. An unlisted code leaves the error as Unknown but is still
					// appended to the message.
					responseData = responseData.Replace("\"", "");
					switch ( responseData )
					{
						case "INVALID_CURSOR"					: depError = DepError.InvalidCursor; break;
						case "EXHAUSTED_CURSOR"					: depError = DepError.ExhaustedCursor; break;
						case "CURSOR_REQUIRED"					: depError = DepError.CursorRequired; break;
						case "EXPIRED_CURSOR"					: depError = DepError.ExpiredCursor; break;
						case "NOT_FOUND"						: depError = DepError.NotFound; break;
						case "DEVICE_ID_REQUIRED"				: depError = DepError.DeviceIdRequired; break;
						case "CONFIG_URL_REQUIRED"				: depError = DepError.ConfigUrlRequired; break;
						case "CONFIG_NAME_REQUIRED"				: depError = DepError.ConfigNameRequired; break;
						case "FLAGS_INVALID"					: depError = DepError.FlagsInvalid; break;
						case "DEPARTMENT_INVALID"				: depError = DepError.DepartmentInvalid; break;
						case "SUPPORT_PHONE_INVALID"			: depError = DepError.SupportPhoneInvalid; break;
						case "SUPPORT_EMAIL_INVALID"			: depError = DepError.SupportEmailInvalid; break;
						case "DESCRIPTION_INVALID"				: depError = DepError.DescriptionInvalid; break;
						case "MAGIC_INVALID"					: depError = DepError.MagicInvalid; break;
						case "PROFILE_UUID_REQUIRED"			: depError = DepError.ProfileUuidRequired; break;
						case "PROFILE_NOT_FOUND"				: depError = DepError.ProfileNotFound; break;
						case "MALFORMED_REQUEST_BODY"			: depError = DepError.MalformedRequestBody; break;
						case "UNAUTHORIZED"						: depError = DepError.Unauthorized; break;
						case "FORBIDDEN"						: depError = DepError.Forbidden; break;
					}
					errorMessage += " (" + responseData + ")";
				}
				// Because this is thrown from inside a catch block, the general catch below does
				// not catch it again.
				throw new DepException( errorMessage, depError );
			}
			catch ( Exception ex )
			{
				throw new DepException( ex );
			}
			finally
			{
				if ( httpWebResponse != null )
					httpWebResponse.Close();
			}
		}

		/// <summary>
		/// Both settings are needed by Authenticate and PerformCommand; an empty string counts as
		/// missing.
		/// </summary>
		private void VerifySettings()
		{
			if ( String.IsNullOrEmpty( ServerUrl ) )
				throw new DepException( "DEP Server URL must be provided" );
			if ( String.IsNullOrEmpty( UserAgent ) )
				throw new DepException( "User agent must be provided to call DEP services" );
		}
	}
}
