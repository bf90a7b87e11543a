using System;
using System.Collections.Generic;
using System.Text;

namespace Welronix.Wbxml
{
	/// <summary>
	/// The version byte that starts a WBXML document.
	/// </summary>
	public enum WBXMLVersion
	{
		Undefined = -1,
		v10 = 0x00,
		v11 = 0x01,
		v12 = 0x02,
		v13 = 0x03
	}

	/// <summary>
	/// The WBXML global tokens, the same on every code page.
	/// </summary>
	public enum GlobalTokens
	{
		SWITCH_PAGE = 0x00,
		END = 0x01,
		ENTITY = 0x02,
		STR_I = 0x03,
		LITERAL = 0x04,
		EXT_I_0 = 0x40,
		EXT_I_1 = 0x41,
		EXT_I_2 = 0x42,
		PI = 0x43,
		LITERAL_C = 0x44,
		EXT_T_0 = 0x80,
		EXT_T_1 = 0x81,
		EXT_T_2 = 0x82,
		STR_T = 0x83,
		LITERAL_A = 0x84,
		EXT_0 = 0xC0,
		EXT_1 = 0xC1,
		EXT_2 = 0xC2,
		OPAQUE = 0xC3,
		LITERAL_AC = 0xC4
	}

	/// <summary>
	/// One WBXML code page: the tag tokens of one namespace.
	/// </summary>
	public class CodePage
	{
		private readonly Dictionary<byte, string> names = new Dictionary<byte, string>();
		private readonly Dictionary<string, byte> tokens = new Dictionary<string, byte>();

		public CodePage() : this(null)
		{
		}

		public CodePage(string nameSpace)
		{
			NameSpace = nameSpace;
		}

		public string NameSpace { get; private set; }

		public void AddToken(byte token, string name)
		{
			names[token] = name;
			tokens[name] = token;
		}

		/// <summary>
		/// The name of a token, or null when the page does not have it.
		/// </summary>
		public string GetToken(int token)
		{
			string name;
			return token >= 0 && token <= byte.MaxValue && names.TryGetValue((byte)token, out name) ? name : null;
		}

		/// <summary>
		/// The token of a name, or 0 (no tag) when the page does not have it.
		/// </summary>
		public byte GetTag(string name)
		{
			byte token;
			return name != null && tokens.TryGetValue(name, out token) ? token : (byte)0;
		}

		public bool ContainsToken(string name)
		{
			return name != null && tokens.ContainsKey(name);
		}
	}

	/// <summary>
	/// Maps encodings to the IANA MIBenum numbers WBXML documents name their charset by.
	/// </summary>
	public static class CharacterSets
	{
		private static readonly Dictionary<int, string> names = new Dictionary<int, string>
		{
			{ 3, "us-ascii" },
			{ 4, "iso-8859-1" },
			{ 106, "utf-8" },
			{ 1015, "utf-16" }
		};

		/// <summary>
		/// UTF-8 for 0 (unknown) and for numbers not listed.
		/// </summary>
		public static Encoding GetEncoding(int mibEnum)
		{
			string name;
			return names.TryGetValue(mibEnum, out name) ? Encoding.GetEncoding(name) : Encoding.UTF8;
		}

		/// <summary>
		/// 0 (unknown) for encodings not listed.
		/// </summary>
		public static int GetMIBEnum(Encoding encoding)
		{
			foreach (KeyValuePair<int, string> pair in names)
				if (string.Equals(pair.Value, encoding.WebName, StringComparison.OrdinalIgnoreCase))
					return pair.Key;
			return 0;
		}
	}
}
