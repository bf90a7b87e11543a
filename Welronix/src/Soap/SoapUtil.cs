/*
 * Static helpers for SOAP messages: a content-type string plus factories for an XmlWriter and an
 * XmlReader over a caller's stream.
 */
#region Using Directives

using System.IO;
using System.Text;
using System.Xml;

#endregion

namespace Welronix.Soap
{
	public class SoapUtil
    {
        #region Public Constants
        
        public const string ContentType = "application/soap+xml; charset=utf-8";

        #endregion

        #region Constructor

		/// <summary>
		/// Private, so the class is never instantiated and serves only its static members.
		/// </summary>
		private SoapUtil()
        {
		}

        #endregion

        #region Public Methods

        public static XmlWriter CreateXmlWriterForSoap(Stream stream)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			settings.Encoding = new UTF8Encoding(false); // UTF-8 without BOM

			// The writer buffers output, so the caller must flush or dispose it before the stream
			// holds the whole message.
			XmlWriter xmlw = XmlWriter.Create(stream, settings);
			return xmlw;
		}
		
		public static XmlReader CreateXmlReaderForSoap(Stream stream)
		{
            XmlReader xmlr = XmlReader.Create(stream);
            return xmlr;
		}

        #endregion
	}
}
