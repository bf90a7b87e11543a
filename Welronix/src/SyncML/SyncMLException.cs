/*
 * Exception that carries the SyncML status code to report; every constructor chains to the
 * three-argument one.
 */
using System;
using Welronix.SyncML.Elements;

namespace Welronix.SyncML
{
	public class SyncMLException : Exception
	{
		public SyncMLException() : this(null)
		{
		}

		/// <summary>
		/// A message alone sets the status to BadRequest, as does the parameterless form.
		/// </summary>
		public SyncMLException(string message) : this(message, StatusCode.BadRequest)
		{
		}

		public SyncMLException(string message, StatusCode statusCode) : this(message, statusCode, null)
		{
		}

		public SyncMLException(
			StatusCode statusCode) : this(null, statusCode, null)
		{
		}

		public SyncMLException(
			string message, StatusCode statusCode, Exception innerException)
			: base(message, innerException)
		{
			StatusCode = statusCode;
		}

		public StatusCode StatusCode { get; private set; }
	}
}
