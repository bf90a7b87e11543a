/*
 * Builds a device record from one JSON object in a DEP device listing, copying each field that is
 * present and leaving absent ones at their defaults. Profile status and operation type strings are
 * mapped to enums. SetProfileAssigned updates the profile fields locally after an assignment, and
 * ToString gives a short summary. DepDeviceList creates these through the internal constructors,
 * and DepDeviceDetails reuses the JObject constructor before setting its own fields.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep
{
	public class DepDevice
	{
		/// <summary>
		/// The setter is protected so DepDeviceDetails can overwrite the serial number with the one
		/// it was asked about.
		/// </summary>
		public string				SerialNumber		{ get; protected set; }
		public string				Model				{ get; private set; }
		public string				Description			{ get; private set; }
		public string				Color				{ get; private set; }
		public string				AssetTag			{ get; private set; }
		public DepProfileStatus		ProfileStatus		{ get; private set; }
		public string				ProfileUuid			{ get; private set; }
		public DateTime				ProfileAssignTime	{ get; private set; }
		public DateTime				ProfilePushTime		{ get; private set; }
		public DateTime				DeviceAssignedDate	{ get; private set; }
		public string				DeviceAssignedBy	{ get; private set; }
		public DepOperation			OperationType		{ get; private set; }
		public DateTime				OperationDate		{ get; private set; }

		internal DepDevice( string json ) : this( JObject.Parse( json ) )
		{
		}

		internal DepDevice( JObject jsonObject )
		{
			// Set explicitly so that a record without op_type reports NotApplicable.
			OperationType = DepOperation.NotApplicable;
			JToken jsToken;
			if ( ( jsToken = jsonObject["serial_number"] ) != null )
				SerialNumber = (string)jsToken;
			if ( ( jsToken = jsonObject["model"] ) != null )
				Model = (string)jsToken;
			if ( ( jsToken = jsonObject["description"] ) != null )
				Description = (string)jsToken;
			if ( ( jsToken = jsonObject["color"] ) != null )
				Color = (string)jsToken;
			if ( ( jsToken = jsonObject["asset_tag"] ) != null )
				AssetTag = (string)jsToken;
			if ( ( jsToken = jsonObject["profile_status"] ) != null )
			{
				// Unrecognised status strings fall through, since there is no default case,
				// leaving ProfileStatus at the enum's default value.
				switch ( (string)jsToken )
				{
					case "empty"		: ProfileStatus = DepProfileStatus.Empty; break;
					case "assigned"		: ProfileStatus = DepProfileStatus.Assigned; break;
					case "pushed"		: ProfileStatus = DepProfileStatus.Pushed; break;
					case "removed"		: ProfileStatus = DepProfileStatus.Removed; break;
				}
			}
			if ( ( jsToken = jsonObject["profile_uuid"] ) != null )
				ProfileUuid = (string)jsToken;
			if ( ( jsToken = jsonObject["profile_assign_time"] ) != null )
				ProfileAssignTime = (DateTime)jsToken;
			if ( ( jsToken = jsonObject["profile_push_time"] ) != null )
				ProfilePushTime = (DateTime)jsToken;
			if ( ( jsToken = jsonObject["device_assigned_date"] ) != null )
				DeviceAssignedDate = (DateTime)jsToken;
			if ( ( jsToken = jsonObject["device_assigned_by"] ) != null )
				DeviceAssignedBy = (string)jsToken;
			if ( ( jsToken = jsonObject["op_type"] ) != null )
			{
				switch ( (string)jsToken )
				{
					case "added"		: OperationType = DepOperation.Added; break;
					case "modified"		: OperationType = DepOperation.Modified; break;
					case "deleted"		: OperationType = DepOperation.Deleted; break;
					default				: OperationType = DepOperation.NotApplicable; break;
				}
			}
			if ( ( jsToken = jsonObject["op_date"] ) != null )
				OperationDate = (DateTime)jsToken;
		}

		/// <summary>
		/// Changes only this in-memory record: it stores the UUID, marks it Assigned and stamps the
		/// local time. Nothing is sent to the server here.
		/// </summary>
		public void SetProfileAssigned( string profileUuid )
		{
			ProfileUuid = profileUuid;
			ProfileStatus = DepProfileStatus.Assigned;
			ProfileAssignTime = DateTime.Now;
		}

		public override string ToString()
		{
			return String.Format( "Model: {0}, SerialNo: {1}, AssetTag: {2}, ProfileStatus: {3}", Model, SerialNumber, AssetTag, ProfileStatus.ToString() );
		}
	}
}
