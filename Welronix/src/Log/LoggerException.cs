/*
 * Exception that carries an id and a LogType along with its message; the two-argument constructor
 * defaults the type to Error with no inner exception.
 */
using System;
using Welronix.Collection;
using Welronix.Util;

namespace Welronix.Log
{
	/// <summary>
	/// Description of LoggerException.
	/// </summary>
	public class LoggerException : Exception
	{
		public string Id {get;set;}
		/// <summary>
		/// Set only through the constructor, unlike Id.
		/// </summary>
		public LogType LogType{get;private set;}
		
		public LoggerException(string id, string message) : this(LogType.Error, id, message, null)
		{}

		public LoggerException(LogType logType, string id, string message, Exception innerException) : base(message, innerException)
		{
			Id = id;
			LogType = logType;
		}
	}
}
