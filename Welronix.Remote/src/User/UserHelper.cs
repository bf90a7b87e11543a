/*
 * Sends user requests over a Connection, waits for the reply and builds a User from the payload's
 * user element, returning null when the exchange fails.
 */
using System.Xml;

using Welronix.Common;
using Welronix.Util;
using Welronix.Remote.Device;

namespace Welronix.Remote.User
{
	public class UserHelper {
		/// <summary>
		/// One shared handler serves every GetUser call on any connection; 60000 is passed to its
		/// constructor.
		/// </summary>
		static RemoteSyncHandler syncHandler = new RemoteSyncHandler( 60000 );
		/// <summary>
		/// Devices не инициализируется
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public static User GetUser( Connection connection, string id ) {
			User user = null;
			IMessage imreply = syncHandler.WaitForResponse( connection.MessageHandler.SendGetUser( syncHandler, id ) );
			// Returns null when no reply arrives or the result is not Ok.
			if ( imreply != null && WelronixMessage.GetResult( imreply ) == RemoteResult.Ok ) {
				XmlDocument respData = new XmlDocument();
				respData.LoadXml( imreply.Data );
				user = new User( respData.SelectSingleNode( "/payload/" + User.XMLNODENAME ) );
			}
			return user;
		}


		public static User CreateUser( Connection connection, string path, User u, out RemoteResult result ) {
			// Fills in a missing domain on the caller's own object before sending.
			if ( string.IsNullOrEmpty( u.Domain ) ) u.Domain = connection.Domain;
			IMessage resp = connection.SyncHandler.WaitForResponse( connection.MessageHandler.SendCreateUser( connection.SyncHandler, path, u ) );
			if ( resp != null ) {
				XmlDocument respData = new XmlDocument();
				respData.LoadXml( resp.Data );
				result = WelronixMessage.GetResult( respData );
				if ( result == RemoteResult.Ok ) {
					return new User( respData.SelectSingleNode( "/payload/" + User.XMLNODENAME ) );
				}
			} else {
				// A missing response is reported as Timeout; any other non-Ok result also returns
				// null, with result set from the reply.
				result = RemoteResult.Timeout;
			}
			return null;
		}
	}
}
