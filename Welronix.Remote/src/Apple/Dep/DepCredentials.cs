/*
 * Holds the four OAuth 1 values needed to sign a DEP session request, plus an optional token
 * expiry. They can be set one by one, passed to a constructor, or read from a JSON object in which
 * the four credential fields are required and the expiry is optional.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep
{
	public sealed class DepCredentials
	{
		public string ConsumerKey			{ get; set; }
		public string ConsumerSecret		{ get; set; }
		public string Token					{ get; set; }
		public string TokenSecret			{ get; set; }
		public DateTime Expires				{ get; private set; }

		public DepCredentials()
		{
		}

		public DepCredentials( string consumerKey, string consumerSecret, string token, string tokenSecret )
		{
			ConsumerKey		= consumerKey;
			ConsumerSecret	= consumerSecret;
			Token			= token;
			TokenSecret		= tokenSecret;
			Expires			= DateTime.MinValue;
		}

		public DepCredentials( string json )
		{
			JObject jsCredentials = JObject.Parse( json );
			JToken jsToken;

			// Each of the four credential fields must be present; a missing one throws
			// DepException, so the constructor never returns a half-filled object.
			if ( ( jsToken = jsCredentials["consumer_key"] ) != null )
				ConsumerKey = (string)jsToken;
			else
				throw new DepException( "Consumer key not found" );

			if ( ( jsToken = jsCredentials["consumer_secret"] ) != null )
				ConsumerSecret = (string)jsToken;
			else
				throw new DepException( "Consumer secret not found" );

			if ( ( jsToken = jsCredentials["access_token"] ) != null )
				Token = (string)jsToken;
			else
				throw new DepException( "Access token not found" );

			if ( ( jsToken = jsCredentials["access_secret"] ) != null )
				TokenSecret = (string)jsToken;
			else
				throw new DepException( "Access token secret not found" );

			// Expiry is optional; when absent it keeps DateTime.MinValue, the same value the
			// four-argument constructor sets.
			if ( ( jsToken = jsCredentials["access_token_expiry"] ) != null )
				Expires = (DateTime)jsToken;
		}
	}
}
