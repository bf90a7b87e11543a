/*
 * Static Windows helpers that append an entry to a semicolon-separated environment variable, test
 * administrator role membership, read the IIS version from the registry and add a directory access
 * rule; they share no state.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Management;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Welronix.Util
{
	public class SystemUtil
	{
		/// <summary>
		/// Appends the value only when no trimmed entry already matches it ignoring case, so
		/// "C:\a;C:\b" plus "c:\B" stays unchanged, while plus "C:\c" it becomes "C:\a;C:\b;C:\c".
		/// </summary>
		public static void AddEnviromentVariable(string variable, EnvironmentVariableTarget target, string value)
		{
			string s = System.Environment.GetEnvironmentVariable(variable, target);
			bool found=false;

			if (StringUtil.HasContent(s))
			{
				string[] list = s.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);

				if (StringUtil.HasContent(list))
				{
					foreach (string l in list)
					{
						if (StringUtil.HasContent(l))
						{
							string nl = l.Trim();

							if (StringUtil.HasContent(nl) && nl.Equals(value,StringComparison.CurrentCultureIgnoreCase))
							{
								found = true;
								break;
							}
						}
					}
				}
			}

			if (!found)
				SetEnviromentVariable(variable, target, s+";"+value);
		}

		public static void SetEnviromentVariable(string variable, EnvironmentVariableTarget target, string value)
		{
			System.Environment.SetEnvironmentVariable(variable, value, target);
		}

		public static bool IsAnAdministrator()
		{
			WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return pricipal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		public static System.Version GetIisVersion()
		{
			using (RegistryKey o = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\InetStp", false))
			{
				if (o != null)
				{
					int majorVersion = (int)o.GetValue("MajorVersion", -1);
					int minorVersion = (int)o.GetValue("MinorVersion", -1);

					if (majorVersion != -1 && minorVersion != -1)
						return new System.Version(majorVersion, minorVersion);
				}

				// Reached both when the key is absent and when either value falls back to -1, so
				// 0.0 means no IIS version was found.
				return new System.Version(0,0);
			}
		}

		public static bool AddDirectorySecurity(string directoryPath, string userAccount, 
			FileSystemRights rights, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, 
			AccessControlType controlType)
		{
			try 
			{ 
				DirectoryInfo dInfo = new DirectoryInfo(directoryPath);
				DirectorySecurity dSecurity = dInfo.GetAccessControl();

				// Adds to the existing rules rather than replacing them; nothing changes on disk
				// until SetAccessControl writes the descriptor back.
				dSecurity.AddAccessRule(new FileSystemAccessRule(userAccount, rights, inheritanceFlags, propagationFlags, controlType));

				// Set the new access settings on the directory or file.
				dInfo.SetAccessControl(dSecurity);
			} 
			catch(Exception e) 
			{
				// Any failure is rethrown wrapping the original, so the method either returns true
				// or throws.
				throw new Exception(e.Message, e);
			}

			return true;
		}
	}
}
