/*
 * Exception for WSB errors that carries an HTTP status code in ErrorCode. The code is
 * HttpStatusCode.Unused unless one is passed in.
 */
using System;
using System.Net;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbException : Exception
    {
        public WsbException(string message) : base(message)
        {
            this.ErrorCode = HttpStatusCode.Unused;
        }

        public WsbException(string message, HttpStatusCode errorCode) : this(message)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Takes the message and inner exception of ex, and leaves ErrorCode as Unused.
        /// </summary>
        public WsbException(Exception ex) : base(ex.Message, ex.InnerException)
        {
            this.ErrorCode = HttpStatusCode.Unused;
        }

        public HttpStatusCode ErrorCode { get; private set; }
    }
}
