/*
 * Converts objects to and from XML strings, binary byte arrays and Base64 text. Each XML method
 * builds an XmlSerializer for the static type T on every call. The first XML serializer shares one
 * lazily built settings object from GetXmlSettings. ToBase64WithLineBreaks wraps Convert's Base64
 * output into lines of a fixed width.
 */
#region Using Directives

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

#endregion

namespace Welronix.Serialization
{
	public class SerializeHelper
	{
		/// <summary>
		/// Created on the first GetXmlSettings call and reused afterwards; every caller receives
		/// the same instance, so changing it alters later serializations.
		/// </summary>
		static XmlWriterSettings xmlSettings = null;	// Used for conversion of ConfigObjects to strings

		public static XmlWriterSettings GetXmlSettings()
		{
			if( xmlSettings == null)
			{
				xmlSettings = new XmlWriterSettings();
				xmlSettings.Indent = false;
				xmlSettings.OmitXmlDeclaration = true;
				xmlSettings.NewLineHandling = NewLineHandling.Replace;
				xmlSettings.Encoding = UTF8Encoding.UTF8;
			}

			return xmlSettings;
		}

		public static string XmlSerializeObject<T>(T obj)
		{
			string retStr = String.Empty;
			StringWriter sw = null;

			try
			{
				sw = new StringWriter();
				XmlSerializer  serializer = new XmlSerializer(typeof(T));
				XmlWriter xw = XmlWriter.Create(sw, GetXmlSettings());

				XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
				// An empty prefix/namespace pair stops XmlSerializer from adding the xsi and xsd
				// namespace declarations to the root element.
				xsn.Add("", "");

				serializer.Serialize(xw, (T) obj, xsn);

				// The writer is flushed and closed before sw is read so that its buffered output
				// reaches the StringWriter; reading sw earlier could return truncated XML.
				xw.Flush();
				xw.Close();
				retStr = sw.ToString();
			}
			finally
			{
				if( sw != null)
				{
					sw.Dispose();
				}
			}
			return retStr;
		}

		public static string XmlSerializeObject<T>(T obj, XmlWriterSettings xws)
		{
			StringWriter sw = new StringWriter();
			XmlSerializer  serializer = new XmlSerializer(typeof(T));
			XmlWriter xw = XmlWriter.Create(sw, xws);
			serializer.Serialize(xw, (T) obj);

			string retStr = sw.ToString();
			
			return retStr;;
		}

		public static T XmlDeserializeObject<T>(string xml)
		{
			T retObj = (T) default(T);
			MemoryStream ms = null;

			try
			{
				XmlSerializer  serializer = new XmlSerializer(typeof(T));
				ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(xml));
				XmlTextWriter xmlWriter = new XmlTextWriter(ms, UTF8Encoding.UTF8);
				XmlTextReader xmlReader = new XmlTextReader(ms);
				// A null resolver keeps the reader from fetching external DTDs or entities, and
				// Significant whitespace handling drops insignificant whitespace nodes before
				// deserialization.
				xmlReader.XmlResolver = null;
				xmlReader.Normalization = true;
				xmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
				retObj = (T) serializer.Deserialize(xmlReader);
			}
			finally
			{
				if( ms != null)
				{
					ms.Dispose();
				}
			}
			return retObj;
		}

		public static byte[] SerializeObject( Object obj)
		{
			MemoryStream mStream = new MemoryStream();
			BinaryFormatter serializer = new BinaryFormatter();
			serializer.Serialize(mStream, obj);
			byte[] buf = mStream.ToArray();

			mStream.Close();
			return buf;
		}

		public static object DeSerializeObject( byte[] buf, int offset, int count)
		{
			MemoryStream mStream = new MemoryStream();
			BinaryFormatter serializer = new BinaryFormatter();
			// Copies only the count bytes starting at offset into a fresh stream, then rewinds it,
			// because Write leaves the position at the end and Deserialize reads from the current
			// position.
			mStream.Write( buf, offset, count);
			mStream.Seek( 0, SeekOrigin.Begin);
			
			Object obj = serializer.Deserialize( mStream);
			mStream.Close();
			return obj;
		}

		/// <summary>
		/// Base64-encodes the string's UTF-8 bytes; FromBase64UTF8 reverses this, and Convert
		/// throws FormatException on malformed Base64.
		/// </summary>
		public static string ToBase64UTF8(string str)
		{
			return ToBase64( UTF8Encoding.UTF8.GetBytes(str));
		}

		public static string ToBase64(byte[] buffer)
		{
			return Convert.ToBase64String(buffer);
		}
		
		public static string FromBase64UTF8(string b64Str)
		{
			return UTF8Encoding.UTF8.GetString( FromBase64(b64Str));
		}

		public static byte[] FromBase64(string b64Str)
		{
			return Convert.FromBase64String(b64Str);
		}

		public static string ToBase64WithLineBreaks(byte[] input)
		{
			return ToBase64WithLineBreaks(input, 64, "\n");
		}

		public static string ToBase64WithLineBreaks(byte[] input, int lineCharWidth, string newLine )
		{
			StringBuilder sb = new StringBuilder();

			// Null or empty input returns an empty string before any conversion.
			if(input == null || input.Length == 0)
				return "";
            

			// Max possible conversion with padding
			int maxCharArrayLen=(int)(4d / 3d * input.Length);
			// Rounds the 4/3 estimate up to a multiple of four, which is the padded Base64 length:
			// 100 bytes gives 133, then 136, which matches 34 groups of four characters.
			if(maxCharArrayLen%4 !=0)
				maxCharArrayLen+=(4 - maxCharArrayLen%4);

			char[] charArray=new char[maxCharArrayLen];

			int trueConvertedLen=Convert.ToBase64CharArray(input, 0, input.Length, charArray, 0);

			if (trueConvertedLen != maxCharArrayLen)
				throw new Exception("Input is invalid (array calculation mismatch)");

			// With a width of 64, 136 characters give two full lines plus a remainder of 8, so the
			// output has three lines of 64, 64 and 8 characters.
			int numOfLines=maxCharArrayLen / lineCharWidth;
            
			int remainder = maxCharArrayLen % lineCharWidth;
  
			if(remainder != 0)
				numOfLines++;

			for (int lineCount = 0;lineCount < numOfLines; lineCount++)
			{
				bool isLastLine = (lineCount == numOfLines - 1);

				int runSize = 0;
                
				if (isLastLine && remainder > 0)
					runSize = remainder;
				else
					runSize = lineCharWidth;

				sb.Append(charArray, lineCount * lineCharWidth, runSize);

				// Separators go only between lines, so the result has no trailing newline.
				if (!isLastLine)
					sb.Append(newLine);
			}

			return sb.ToString();
		}
	}
}
