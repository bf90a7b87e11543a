/*
 * Exception type for WBXML errors, whose constructors all chain to the two-argument one that calls
 * Exception's.
 */
using System;

namespace Welronix.Wbxml {

	/// <summary>
	/// Summary description for WBXMLException.
	/// </summary>
	public class WBXMLException : Exception {
		#region Constructors
		/// <summary>
		/// With a null message, Exception supplies its default text.
		/// </summary>
		public WBXMLException() : this(null, null) { }
		public WBXMLException(string message) : this(message, null) { }
		public WBXMLException(string message, Exception innerException) : base(message, innerException) { }
		#endregion
	}
}
