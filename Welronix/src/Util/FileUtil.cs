using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Welronix.Util
{
	/// <summary>
	/// Utility Class that assists in obtaining information about files.
	/// </summary>
	public class FileUtil
    {		
		/// <summary>
		/// Get the Process name to a file that is loaded in memory
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public static string GetFileProcessName(string filePath)
		{
			Process[] processes = Process.GetProcesses();
			string loaded = Path.GetFileName(filePath);
			
			foreach (Process process in processes) 
			{
				// Only processes with a main window are searched. Reading Modules from processes
				// that are protected, or from a different bitness, can throw.
				try
				{
					if (process.MainWindowHandle != new IntPtr(0) && !process.HasExited)
					{
						foreach(ProcessModule mod in process.Modules)
						{
							// Only the file name is compared, so a module with the same name loaded
							// from another folder also matches.
							if(mod.ModuleName == loaded)
								return process.ProcessName;
						}
					}
				}
				catch (Win32Exception)
				{
				}
				catch (InvalidOperationException)
				{
				}
			}
			
			return null;
		}
    }
}
