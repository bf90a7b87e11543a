/*
 * An exception that carries a DocumentServiceCodes value along with its message, so callers can
 * branch on the code.
 */
#region Using Directives

using System;

#endregion

namespace Welronix.Document
{
   public class DocumentServiceException : Exception
    {
        /// <summary>
        /// Stays Error when the message-only constructor is used.
        /// </summary>
        private DocumentServiceCodes code = DocumentServiceCodes.Error;

        public DocumentServiceException(string message)
            : base(message) { }

        public DocumentServiceException(string message, DocumentServiceCodes code)
            : base(message)
        {
            this.code = code;
        }

        public DocumentServiceCodes Code
        {
            get { return code; }
        }
    }
}
