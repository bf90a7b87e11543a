using System;
using System.Text;
using Welronix.Collection;

namespace Welronix.Util
{
	/// <summary>
	/// Kind of a settings entry; stored by name in the XML file's ntype attribute.
	/// </summary>
	public enum SNodeType
	{
		Key,
		StrValue,
		BoolValue,
		IntValue,
		Int64Value
	}

	public enum SettingsType
	{
		Registry,
		XmlFile
	}

	/// <summary>
	/// Told when a watched settings key changes.
	/// </summary>
	public interface IKeyChangeCallback
	{
		void OnKeyChange(string key);
	}

	/// <summary>
	/// A tree of keys holding typed values, stored in the registry (RegSettings) or in an XML file
	/// (XmlSettings). New picks the store: the registry on Windows, unless XmlSettings.NewFromFile
	/// chose a file; the XML file everywhere else.
	/// </summary>
	public abstract class Settings
	{
		/// <summary>
		/// A string value starting with this header is stored encrypted (3DES keyed by SystemName,
		/// Base64) and is decrypted when read.
		/// </summary>
		public const string ENCRYPTION_HEADER = "ENC:";

		/// <summary>
		/// The key below HKLM\SOFTWARE that holds the applications' settings.
		/// </summary>
		public static string SystemName = "Welronix";

		protected static SettingsType stype = Environment.OSVersion.Platform == PlatformID.Win32NT ? SettingsType.Registry : SettingsType.XmlFile;

		public static Settings New(string app)
		{
			return New(app, false);
		}

		public static Settings New(string app, bool readOnly)
		{
			if (stype == SettingsType.Registry)
				return new RegSettings(app, readOnly);
			return new XmlSettings(app, readOnly);
		}

		public static string DecryptString(string s)
		{
			if (s == null || !s.StartsWith(ENCRYPTION_HEADER))
				return s;
			return Encoding.UTF8.GetString(Encryption.DecryptDES(Convert.FromBase64String(s.Substring(ENCRYPTION_HEADER.Length)), SystemName));
		}

		public abstract SettingsType ClassType { get; }
		public abstract Settings this[string subKey] { get; }
		public abstract Settings App { get; }

		public abstract bool HasSubKey(string subKey);
		public abstract string[] GetSubKeys();
		public abstract void DeleteSubKey(string name);
		public abstract void DeleteSubKeyTree(string name);

		public virtual void RenameSubKey(string name, string newName)
		{
			throw new NotSupportedException("Renaming keys is not supported by " + GetType().Name);
		}

		public abstract void SetValue(string name, object value, SNodeType nt);
		public abstract object GetValue(string name, SNodeType nt);
		public abstract Pair<string, Pair<SNodeType, object>>[] GetValues();
		public abstract void DeleteValue(string name);

		public abstract void SetString(string name, string value);
		public abstract string GetString(string name, string defaultValue, bool setDefaultValue);

		public string GetString(string name)
		{
			return GetString(name, null, false);
		}

		public string GetString(string name, string defaultValue)
		{
			return GetString(name, defaultValue, false);
		}

		public abstract void SetInt(string name, int value);
		public abstract void SetInt(string name, string value);
		public abstract void SetInt(string name, string value, bool throwException);
		public abstract int GetInt(string name);
		public abstract int GetInt(string name, int defaultValue);
		public abstract int GetInt(string name, int defaultValue, bool setDefaultValue);

		public abstract void SetInt64(string name, long value);
		public abstract long GetInt64(string name);
		public abstract long GetInt64(string name, long defaultValue);
		public abstract long GetInt64(string name, long defaultValue, bool setDefaultValue);

		public abstract void SetBool(string name, bool value);
		public abstract bool GetBool(string name);
		public abstract bool GetBool(string name, bool defaultValue);
		public abstract bool GetBool(string name, bool defaultValue, bool setDefaultValue);
	}
}
