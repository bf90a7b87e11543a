using System;
using System.Management;

namespace Welronix.Util
{
	/// <summary>
	/// Hardware identification helpers.
	/// </summary>
	public class HardwareUtil
	{
		/// <summary>
		/// Only baseboard properties whose names appear here are added to the id, with case
		/// ignored.
		/// </summary>
		static string[] HardwareProps = new string[] { 
			"Manufacturer", 
			"Model", 
			"PartNumber", 
			"Product", 
			"SerialNumber", 
			"Version" 
		};
		
		/// <summary>
		/// Get current machine hardware id (if it exists)
		/// </summary>
		/// <returns></returns>
		public static string GetHardwareId()
		{
			string vendorCode = "";

			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(
					"SELECT * FROM WIN32_BaseBoard");

				foreach (ManagementObject obj in searcher.Get())
				{
					foreach(PropertyData data in obj.Properties)
					{
						if(data.Name != null && data.Value != null)
						{
							if(!StringUtil.IsInList(data.Name, HardwareProps, true))
								continue;

							// Values are joined in WMI enumeration order with no separator.
							vendorCode += data.Value.ToString();
						}
					}					
				}

				if(StringUtil.HasContent(vendorCode))
					vendorCode = StringUtil.ToHexString(Encryption.ComputeSHA256Hash(vendorCode));
				else
					vendorCode = "000000000";
			}
			catch
			{
				// Any WMI failure gives null, not the placeholder.
				vendorCode = null;
			}

			return vendorCode;
		}
		
		/// <summary>
		/// Get validation code for a product serial and hardware Id
		/// </summary>
		/// <param name="serial"></param>
		/// <param name="hardwareId"></param>
		/// <returns></returns>
		public static string GetValidationCode(string serial, string hardwareId)
		{
			// The serial and id are joined with no separator before hashing.
			return StringUtil.ToHexString(Encryption.ComputeSHA256Hash(serial + hardwareId));
		}
	}
}
