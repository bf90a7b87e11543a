/*
 * Holds metadata about one document: its type, flags, size, file path and an untyped payload. Each
 * value is a plain read/write property with no validation and no link to the others, so
 * DocumentSize is never derived from Data.
 */
#region Using Directives

using System;
using System.Xml.Serialization;

#endregion

namespace Welronix.Document
{
    public class DocumentInfo
    {
        #region Fields

        private DocumentType type;
        private DocumentFlags flags;
        private int documentSize;
        private string fileNamePath;
        private Object data;

        #endregion

        #region Constructor

        /// <summary>
        /// The defaults are the XML type, no flags, size zero, an empty path and null Data, so
        /// callers must set Data and DocumentSize themselves.
        /// </summary>
        public DocumentInfo(){
            type = DocumentType.documentTypeXml;
            flags = DocumentFlags.documentFlagNone;
            documentSize = 0;
            fileNamePath = "";
            data = null;
        }

		  /// <summary>
		  /// Chains to the default constructor first, so flags, size and Data keep those defaults
		  /// while only the path and type are overwritten.
		  /// </summary>
		  public DocumentInfo(string fileNamePath, DocumentType type):this(){
			  this.fileNamePath = fileNamePath;
			  this.type = type;
		  }

        #endregion

        #region Properties

        public DocumentType Type { 
            get { return type; } 
            set { type = value; } 
        }

        public DocumentFlags Flags { 
            get { return flags; } 
            set { flags = value; } 
        }

        public int DocumentSize { 
            get { return documentSize; } 
            set { documentSize = value; } 
        }

        public string FileNamePath { 
            get { return fileNamePath; } 
            set { fileNamePath = value; } 
        }

        public Object Data { 
            get { return data; } 
            set { data = value; } 
        }
        #endregion
    }
}
