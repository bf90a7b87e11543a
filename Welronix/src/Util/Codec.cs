using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Welronix.Util
{
	/// <summary>
	/// Encode and Decode data
	/// </summary>
	public class Codec	{
		/// <summary>
		/// Convert UInt64 Type to a byte[] representation
		/// </summary>
		/// <param name="nValue"></param>
		/// <returns></returns>
		public static byte[] ByteArrayFromUInt64(ulong nValue)			
		{
			// Bytes are little-endian, lowest byte first. For example, 0x0102030405060708 gives 08
			// 07 06 05 04 03 02 01.
			return new byte[] 
			{
				(byte)(nValue),
				(byte)(nValue >> 8),
				(byte)(nValue >> 16),
				(byte)(nValue >> 24),
				(byte)(nValue >> 32),
				(byte)(nValue >> 40),
				(byte)(nValue >> 48),
				(byte)(nValue >> 56)
			};

		}

		/// <summary>
		/// Convert UInt64 byte array to ulong
		/// </summary>
		/// <param name="arr"></param>
		/// <returns></returns>
		public static ulong UInt64FromByteArray(byte[] arr)	
		{
			// An array shorter than 8 bytes gives 0 rather than throwing. Any bytes past index 7
			// are ignored.
			if(arr.Length < 8)
				return 0;
			
			// This is the inverse of ByteArrayFromUInt64, so arr[0] is the least significant byte.
			return ((ulong)arr[7] << 56)
				|  ((ulong)arr[6] << 48) 
				|  ((ulong)arr[5] << 40)
				|  ((ulong)arr[4] << 32) 
				|  ((ulong)arr[3] << 24) 
				|  ((ulong)arr[2] <<  16)
				|  ((ulong)arr[1] <<  8) 
				|  ((ulong)arr[0]);
		}

		/// <summary>
		/// Convert UInt32 Type to a byte[] representation
		/// </summary>
		/// <param name="nValue">UInt32 Value</param>
		/// <returns>4 Byte[] Array of UInt32 Value</returns>
		public static byte[] ByteArrayFromUInt32(uint nValue)			
		{
			// The result is little-endian. For example, 0x11223344 gives 44 33 22 11.
			return new byte[] 
			{
				(byte)(nValue),
				(byte)(nValue >> 8),
				(byte)(nValue >> 16),
				(byte)(nValue >> 24)
			};
		}
		
		/// <summary>
		/// Convert UInt byte array into uint type.
		/// </summary>
		/// <param name="arr"></param>
		/// <returns></returns>
		public static uint UInt32FromByteArray(byte[] arr)	
		{
			// An array shorter than 4 bytes gives 0, which cannot be told apart from a real zero.
			if(arr.Length < 4)
				return 0;
			
			return ((uint)arr[3] << 24) 
				| ((uint)arr[2] << 16) 
				| ((uint)arr[1] << 8) 
				| ((uint)arr[0]);
		}
		
		/// <summary>
		/// Convert UInt16 byte array representation into ushort type.
		/// </summary>
		/// <param name="arr"></param>
		/// <returns></returns>
		public static ushort UInt16FromByteArray(byte[] arr)	
		{
			if(arr.Length < 2)
				return 0;
			
			// The result is little-endian. For example, { 0x34, 0x12 } gives 0x1234.
			return (ushort)((arr[1] << 8) | (arr[0]));
		}
		
		/// <summary>
		/// Convert UInt Type to a byte[] representation
		/// </summary>
		/// <param name="nValue">UInt16 Value</param>
		/// <returns>2 Byte[] Array of UInt16 Value</returns>
		public static byte[] ByteArrayFromUInt16(ushort nValue)			
		{
			return new byte[] 
			{
				(byte)(nValue),
				(byte)(nValue >> 8)
			};
		}

		/// <summary>
		/// Converts a DateTime Type to a Seceonds since Unix Stamp format (JAVA)
		/// </summary>
		/// <param name="dateToConvert"></param>
		/// <returns></returns>
		public static uint DateTimeToUnixTime(DateTime dateToConvert) 
		{ 
			DateTime start = new DateTime(1970, 1, 1, 0, 0, 0); 
			// The DateTime Kind is ignored, so a local time is treated as if it were UTC. Dates
			// before 1970, or after the year 2106, wrap when cast to uint.
			return (uint)TimeSpan.FromTicks(dateToConvert.Ticks - start.Ticks).TotalSeconds; 
		}

		/// <summary>
		/// Converst a SecondSince unix stamp time to a DateTime Time
		/// </summary>
		/// <param name="dateToConvert"></param>
		/// <returns></returns>
		public static DateTime DateTimeFromUnixTime(uint dateToConvert)
		{
			DateTime start = new DateTime(1970, 1, 1, 0, 0, 0); 
			// The result has Kind Unspecified and is not converted to local time.
			return start.AddSeconds((double)dateToConvert);
		}

		/// <summary>
		/// Convert milliseconds from startup (jave timeInMillis) format to a valid DateTime
		/// </summary>
		/// <param name="millis"></param>
		/// <returns></returns>
		public static DateTime DateTimeFromUnixTimeMillis(long millis)
		{
			DateTime start = new DateTime(1970, 1, 1, 0, 0, 0); 
			// A negative millis value gives a date before 1970.
			return start.AddMilliseconds((double)millis);			
		}
		
		/// <summary>
		/// Convert BCD encoded data into a string. Will convert FImpacket time-stamps into their 
		/// string representation
		/// </summary>
		/// <param name="bcd"></param>
		/// <returns></returns>
		public static string StringFromBCD(uint bcd)
		{
			// Bytes are read most significant first, and each byte is split into two nibbles. For
			// example, 0x20240131 gives "20240131".
			byte shift = 24;
			string ret = "";
			byte nibble;
			
			for(byte i = 0; i < 4; i++)
			{
				nibble = (byte)((bcd >> shift) & 0xFF);
				
				// A nibble above 9 prints as two digits, such as "12", so input that is not BCD
				// makes a longer string.
				ret += ((byte)(nibble >> 4)).ToString();
				ret += ((byte)(nibble & 0x0F)).ToString();
				
				shift -= 8;
			}
			
			return ret;
		}
		
		/// <summary>
		/// Such as E=mc2 Type UTF8 encoding for ASP Scripting! :-)
		/// </summary>
		/// <param name="StringToEncode"></param>
		/// <returns></returns>
		public static byte[] UrlEncode(string StringToEncode)
		{
			char[] c = StringToEncode.ToCharArray();
			StringBuilder buff = new StringBuilder(c.Length * 2);	//allow some expansion room
			char ch;
			
			for (int i = 0; i < c.Length; i++)
			{
				ch = c[i];
				// A non-ASCII char is written as its escaped UTF-8 bytes. For
				// example, 'é' (0xE9) gives "%C3%A9".
				if (ch > 127)
				{
					int n = (char.IsHighSurrogate(ch) && i + 1 < c.Length) ? 2 : 1;
					foreach (byte b in Encoding.UTF8.GetBytes(c, i, n))
						buff.Append(String.Format("%{0:X2}", b));
					i += n - 1;
				}
				else
					buff.Append(ch);
			}
			
			// The bytes come from the machine's default ANSI code page. This is safe here because
			// the text is ASCII after escaping.
			return (Encoding.Default.GetBytes(buff.ToString()));				
		}
		
		/// <summary>
		/// Encode a binary string and convert it to Hex String escaped with % ID's. ie: "%12%FF%FD" etc...
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string HexEncodeByteArray(byte[] data)
		{
			return Codec.HexEncodeByteArray(data, false);
		}
		
		/// <summary>
		/// Encode binary data to string
		/// </summary>
		/// <param name="data"></param>
		/// <param name="urlEscapePrefix"></param>
		/// <returns></returns>
		public static string HexEncodeByteArray(byte[] data, bool urlEscapePrefix)
		{
			// Null or empty input gives an empty string, never null.
			if(data == null || data.Length == 0)
				return "";
			
			StringBuilder hexstring = new StringBuilder(data.Length * 3);
			// The output has 2 characters per byte, or 3 with the "%" prefix. For example, { 0x12,
			// 0xFF } gives "12FF" or "%12%FF".
			string formatCode = (urlEscapePrefix) ? "%{0:X2}" : "{0:X2}";

			for(int ib = 0; ib < data.Length; ib++)
				hexstring.AppendFormat(formatCode, data[ib]);

			return hexstring.ToString();
		}
		
		/// <summary>
		/// Convert Binary Hash orString to HEX String ("12FFFD")
		/// </summary>
		/// <param name="BinaryBuffer"></param>
		/// <returns></returns>
		public static string HexStringFromBinary(byte[] BinaryBuffer)
		{
			// Only null is checked here. An empty array still gives "".
			if(BinaryBuffer == null)
				return "";
			
			StringBuilder hexString = new StringBuilder(BinaryBuffer.Length << 1);
			int ByteLen = BinaryBuffer.Length;
			
			for (int ib = 0; ib < ByteLen; ib++)
				hexString.Append(String.Format("{0:X2}", BinaryBuffer[ib]));

			return hexString.ToString();
		}
		
		/// <summary>
		/// Convert Hex Encoded Strings back to byte[] array
		/// </summary>
		/// <param name="hexString"></param>
		/// <returns></returns>
		public static byte[] ByteArrayFromHexString(string hexString)
		{
			// An odd-length string gives an empty array rather than an error. A character that is
			// not hex makes byte.Parse throw FormatException.
			if(hexString.Length % 2 != 0)
				return new byte[0];

			byte[] hexBytes = new byte[hexString.Length / 2];

			for(int i = 0; i < hexBytes.Length; i++)
			{
				// Each pair of characters is one byte, read in order, so "12FF" gives { 0x12, 0xFF
				// }.
				string b = hexString.Substring(i * 2, 2);
				hexBytes[i] = byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}

			return hexBytes;
		}

		/// <summary>
		/// Convert a ValueType Struct/Class object and convert it to a byte[] array
		/// </summary>
		/// <param name="valueType"></param>
		/// <returns></returns>
		public static byte[] ByteArrayFromValueType(ValueType valueType)
		{
			FieldInfo[] valFields;
			Type t = valueType.GetType();

			// Primitives are written little-endian. Signed values are cast to unsigned first, so
			// -1 as Int32 gives FF FF FF FF.
			if(t.IsPrimitive)
			{
				switch(Type.GetTypeCode(t))
				{
					case TypeCode.Byte:
						return new byte[] { (byte)valueType };
					case TypeCode.SByte:
						return new byte[] { (byte)(sbyte)valueType };
					case TypeCode.UInt16:
						return Codec.ByteArrayFromUInt16((ushort)valueType);
					case TypeCode.Int16:
						return Codec.ByteArrayFromUInt16((ushort)(Int16)valueType);
					case TypeCode.Char:
						return Codec.ByteArrayFromUInt16((char)valueType);
					case TypeCode.UInt32:
						return Codec.ByteArrayFromUInt32((uint)valueType);
					case TypeCode.Int32:
						return Codec.ByteArrayFromUInt32((uint)(Int32)valueType);
					case TypeCode.UInt64:
						return Codec.ByteArrayFromUInt64((ulong)valueType);
					case TypeCode.Int64:
						return Codec.ByteArrayFromUInt64((ulong)(Int64)valueType);
					// Primitives with no case here, such as bool, float, double and IntPtr, return
					// null. A struct field of one of these types is left out of the buffer.
					default:
						return null;
				}
			}
			else if(t == typeof(Guid))
			{
				Guid id = (Guid)valueType;
				// Guid.ToByteArray uses the mixed-endian layout, and ValueTypeFromByteArray reads
				// it back with new Guid(byte[]).
				return id.ToByteArray();
			}

			//get all the fields
			valFields = t.GetFields();
			
			byte[] rBuf = null;
			
			// A struct with no public fields returns null, not an empty array.
			foreach(FieldInfo info in valFields)
			{				
				// Each field is serialized recursively, and its bytes are added to the end of the
				// buffer in field order.
				byte[] current = Codec.ByteArrayFromValueType((ValueType)info.GetValue(valueType));
				
				if(current == null)
					continue;
				
				if(rBuf == null)
				{
					rBuf = current;
				}
				else
				{
					byte[] old = rBuf;
				
					rBuf = new byte[rBuf.Length + current.Length];
					Array.Copy(old, rBuf, old.Length);
					Array.Copy(current, 0, rBuf, old.Length, current.Length);
				}
			}
			
			return rBuf;
		}
		
		/// <summary>
		/// Convert a byte buffer into a requested ValueType
		/// </summary>
		/// <param name="type"></param>
		/// <param name="buffer"></param>
		/// <returns></returns>
		public static ValueType ValueTypeFromByteArray(Type type, byte[] buffer)
		{
			FieldInfo[] valFields = type.GetFields();
			ValueType val = null;
			ValueType fieldVal;
			Type fieldType;
			// This scratch buffer is reused for every primitive field. The reader functions only
			// look at its leading bytes, so bytes left over from an earlier field do no harm.
			byte[] sysBuf = new byte[16];
			int begin = 0;
			int dataSize;
			
			// A default instance is created first so that each field's runtime type can be read.
			// The type must have a parameterless constructor and live in its declaring assembly.
			val = (ValueType)type.Assembly.CreateInstance(type.FullName);
			// The packed size is used, so this check accepts a buffer that is
			// exactly the packed length made by ByteArrayFromValueType.
			dataSize = PackedSize(val);
			
			if(dataSize > buffer.Length)
				throw new ArgumentOutOfRangeException("Buffer to small to fit value type");
						
			// Fields are read in the same GetFields order the writer uses, and begin moves forward
			// by the packed size of each field. Primitive types with no case are skipped and take
			// up no bytes.
			foreach(FieldInfo info in valFields)
			{
				fieldVal = (ValueType)info.GetValue(val);
				fieldType = fieldVal.GetType();
				
				if(fieldType.IsPrimitive)
				{
					switch(Type.GetTypeCode(fieldType))
					{
						case TypeCode.Byte:
							// val is boxed, so SetValue changes the boxed copy that is returned.
							info.SetValue(val, buffer[begin++]);
							break;
						case TypeCode.SByte:
							info.SetValue(val, (sbyte)buffer[begin++]);
							break;
						case TypeCode.UInt16:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 2);
							info.SetValue(val, Codec.UInt16FromByteArray(sysBuf));
							begin += 2;
							break;
						case TypeCode.Int16:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 2);
							info.SetValue(val, (Int16)Codec.UInt16FromByteArray(sysBuf));
							begin += 2;
							break;
						case TypeCode.Char:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 2);
							info.SetValue(val, (char)Codec.UInt16FromByteArray(sysBuf));
							begin += 2;
							break;
						case TypeCode.UInt32:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 4);
							info.SetValue(val, Codec.UInt32FromByteArray(sysBuf));
							begin += 4;
							break;
						case TypeCode.Int32:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 4);
							info.SetValue(val, (Int32)Codec.UInt32FromByteArray(sysBuf));
							begin += 4;
							break;
						case TypeCode.UInt64:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 8);
							info.SetValue(val, Codec.UInt64FromByteArray(sysBuf));
							begin += 8;
							break;
						case TypeCode.Int64:
							Buffer.BlockCopy(buffer, begin, sysBuf, 0, 8);
							info.SetValue(val, (Int64)Codec.UInt64FromByteArray(sysBuf));
							begin += 8;
							break;
					}					
				}
				else
				{
					// A nested struct uses its packed size, the same number of bytes the
					// writer emits for it.
					dataSize = PackedSize(fieldVal);
					
					if(fieldVal.GetType() == typeof(System.Guid))
					{
						// A Guid is 16 bytes, which exactly fills sysBuf.
						Buffer.BlockCopy(buffer, begin, sysBuf, 0, dataSize);
						
						info.SetValue(val, new Guid(sysBuf));
					}
					else
					{
						byte[] field = new byte[dataSize];
						Buffer.BlockCopy(buffer, begin, field, 0, dataSize);
						
						// The nested struct is decoded from its own slice of bytes, using the same
						// rules.
						fieldVal = Codec.ValueTypeFromByteArray(fieldType, field);					
	
						info.SetValue(val, fieldVal);
					}
					
					begin += dataSize;
				}
			}

			return val;
		}

		private static int PackedSize(ValueType value)
		{
			byte[] packed = Codec.ByteArrayFromValueType(value);
			return (packed == null) ? 0 : packed.Length;
		}

		/// <summary>
		/// Convert a Win32 file-time to an ordinal
		/// </summary>
		/// <param name="fileTime"></param>
		/// <returns></returns>
		public static long FileTimeToLong(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
		{
			long longTime;
			long highTime;

			// Each 32-bit half is reinterpreted as unsigned, so a negative int becomes a value
			// from 2^31 to 2^32-1.
			if(fileTime.dwLowDateTime < 0)
				longTime = (uint)(unchecked((int)0x80000000) | (fileTime.dwLowDateTime & Int32.MaxValue));
			else
				longTime = fileTime.dwLowDateTime;

			if(fileTime.dwHighDateTime < 0)
				highTime = (uint)(unchecked((int)0x80000000) | (fileTime.dwHighDateTime & Int32.MaxValue));
			else
				highTime = fileTime.dwHighDateTime;

			// The result is high * 2^32 + low. For example, high=1 and low=5 gives 4294967301.
			return longTime + highTime * ((long)UInt32.MaxValue + 1);
		}
	}	
}
