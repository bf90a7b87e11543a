using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Welronix.Util
{
	/// <summary>
	/// How often an ExecUtil schedule runs.
	/// </summary>
	public enum ExecuteType
	{
		Daily,
		Weekly,
		Monthly
	}

	/// <summary>
	/// Days of the week as flags; the names equal the DayOfWeek names.
	/// </summary>
	[Flags]
	public enum Days
	{
		NoDay = 0,
		Sunday = 0x01,
		Monday = 0x02,
		Tuesday = 0x04,
		Wednesday = 0x08,
		Thursday = 0x10,
		Friday = 0x20,
		Saturday = 0x40,
		All = Sunday | Monday | Tuesday | Wednesday | Thursday | Friday | Saturday
	}

	public static class EnumUtil
	{
		/// <summary>
		/// Accepts a member name (or a comma list of flags) or a numeric value; default(T) when
		/// the text is empty or fits neither.
		/// </summary>
		public static T FromNameOrNumericValue<T>(string s) where T : struct
		{
			T value;
			if (!string.IsNullOrEmpty(s) && Enum.TryParse(s.Trim(), true, out value))
				return value;
			return default(T);
		}
	}

	/// <summary>
	/// Reads and writes public properties by name.
	/// </summary>
	public static class ClassUtil
	{
		private static PropertyInfo FindProperty(object o, string property)
		{
			if (o == null || string.IsNullOrEmpty(property))
				return null;
			return o.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
		}

		public static bool GetPropertyValue(object o, string property, out string value)
		{
			value = null;
			PropertyInfo pi = FindProperty(o, property);
			if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length > 0)
				return false;
			object v = pi.GetValue(o, null);
			value = v == null ? null : Convert.ToString(v);
			return true;
		}

		public static bool SetPropertyValue(object o, string property, string value)
		{
			PropertyInfo pi = FindProperty(o, property);
			if (pi == null || !pi.CanWrite || pi.GetIndexParameters().Length > 0)
				return false;
			try
			{
				Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
				object v = value == null ? null : t.IsEnum ? Enum.Parse(t, value, true) : Convert.ChangeType(value, t);
				pi.SetValue(o, v, null);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// "Name=value;Name=value" over the public readable properties of t.
		/// </summary>
		public static string GetKeyValuesString(Type t, object o)
		{
			StringBuilder sb = new StringBuilder();
			foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!pi.CanRead || pi.GetIndexParameters().Length > 0)
					continue;
				if (sb.Length > 0)
					sb.Append(';');
				sb.Append(pi.Name).Append('=').Append(Convert.ToString(pi.GetValue(o, null)));
			}
			return sb.ToString();
		}
	}

	public static class TCPUtil
	{
		/// <summary>
		/// The host that "default" stands for: this machine.
		/// </summary>
		public static string GetDefaultHost()
		{
			return IPAddress.Loopback.ToString();
		}

		/// <summary>
		/// The IP address (as text) a host name resolves to, preferring IPv4; an address is
		/// returned as it is.
		/// </summary>
		public static string GetAddress(string host)
		{
			IPAddress ip;
			if (IPAddress.TryParse(host, out ip))
				return ip.ToString();
			IPAddress[] all = Dns.GetHostAddresses(host);
			foreach (IPAddress a in all)
				if (a.AddressFamily == AddressFamily.InterNetwork)
					return a.ToString();
			return all.Length > 0 ? all[0].ToString() : host;
		}

		public static IPAddress ToIPAddress(long ip)
		{
			return new IPAddress(ip);
		}

		public static long ToIPLong(this IPAddress a)
		{
			return BitConverter.ToUInt32(a.GetAddressBytes(), 0);
		}

		public static IPEndPoint GetEndpointEx(string host, int port)
		{
			return new IPEndPoint(IPAddress.Parse(GetAddress(host)), port);
		}

		/// <summary>
		/// True when ip lies between from and to, both included (IPv4, compared in network order).
		/// </summary>
		public static bool IsInRange(IPAddress ip, IPAddress from, IPAddress to)
		{
			uint v = ToHostOrder(ip);
			return v >= ToHostOrder(from) && v <= ToHostOrder(to);
		}

		private static uint ToHostOrder(IPAddress a)
		{
			byte[] b = a.GetAddressBytes();
			return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
		}

		public static string ToAddressString(this Socket s)
		{
			try
			{
				return s.RemoteEndPoint != null ? s.RemoteEndPoint.ToString() : "";
			}
			catch (Exception)
			{
				return "";
			}
		}
	}

	/// <summary>
	/// Reads and writes whole files, retrying while another process holds them locked.
	/// </summary>
	public static class SafeFileStreamHelper
	{
		public static byte[] ReadFile(string path, TimeSpan timeout)
		{
			return Retry(() => File.ReadAllBytes(path), timeout);
		}

		public static void WriteFile(string path, byte[] data, TimeSpan timeout)
		{
			Retry(() => { File.WriteAllBytes(path, data); return (byte[])null; }, timeout);
		}

		private static byte[] Retry(Func<byte[]> action, TimeSpan timeout)
		{
			DateTime end = DateTime.Now + timeout;
			while (true)
			{
				try
				{
					return action();
				}
				catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException) && DateTime.Now < end)
				{
					Thread.Sleep(100);
				}
			}
		}
	}
}
