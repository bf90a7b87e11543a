/*
 * Extends a device record with the fields of a per-device details response: a response status, the
 * operating system and the device family.
 */
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep
{
	public class DepDeviceDetails : DepDevice
	{
		public DepDeviceDetailsStatus Status			{ get; private set; }
		public string OperatingSystem					{ get; private set; }
		public string DeviceFamily						{ get; private set; }

		public DepDeviceDetails( string serialNo, JObject jsonObject ) : base( jsonObject )
		{
			// The serial number comes from the caller and replaces any serial_number the base
			// constructor read from the object.
			SerialNumber = serialNo;

			Status = DepDeviceDetailsStatus.Unknown;
			JToken jsToken;
			if ( ( jsToken = jsonObject["response_status"] ) != null )
			{
				switch ( (string)jsToken )
				{
					case "SUCCESS"		: Status = DepDeviceDetailsStatus.Success; break;
					case "NOT_FOUND"	: Status = DepDeviceDetailsStatus.NotFound; break;
				}
			}
			if ( ( jsToken = jsonObject["os"] ) != null )
				OperatingSystem = (string)jsToken;
			if ( ( jsToken = jsonObject["device_family"] ) != null )
				DeviceFamily = (string)jsToken;
		}
	}
}
