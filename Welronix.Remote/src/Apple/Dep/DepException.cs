/*
 * Exception for DEP failures that carries a DepError code, which is Unknown unless a code is
 * given.
 */
using System;

namespace Welronix.Remote.Apple.Dep
{
	public class DepException : Exception
	{
		public DepError Error { get; private set; }

		public DepException( string message ) : base( message )
		{
			Error = DepError.Unknown;
		}

		public DepException( string message, DepError error ) : this( message )
		{
			Error = error;
		}

		/// <summary>
		/// Wraps another exception by copying its message and its inner exception, not the
		/// exception itself.
		/// </summary>
		public DepException( Exception ex ) : base( ex.Message, ex.InnerException )
		{
			Error = DepError.Unknown;
		}
	}
}
