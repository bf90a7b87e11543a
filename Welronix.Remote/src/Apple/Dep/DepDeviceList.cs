/*
 * Parses one page of a device listing: the cursor, fetch time, more-to-follow flag and device
 * array. Merge folds a later page into this one by appending its devices and taking over its
 * cursor, fetch time and flag, so successive pages build up one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep
{
	public class DepDeviceList
	{
		public bool			MoreToFollow		{ get; private set; }
		public DateTime		FetchedUntil		{ get; private set; }
		public string		Cursor				{ get; private set; }
		public DepDevice[]	Devices				{ get; private set; }

		/// <summary>
		/// Starts with an empty array and no cursor, so a response without a devices field still
		/// gives a usable list.
		/// </summary>
		internal DepDeviceList()
		{
			Devices = new DepDevice[0];
			Cursor = null;
			MoreToFollow = false;
		}

		internal DepDeviceList( string json ) : this()
		{
			JObject jsonObject = JObject.Parse( json );
			JToken jsToken;

			if ( ( jsToken = jsonObject["cursor"] ) != null )
				Cursor = (string)jsToken;
			if ( ( jsToken = jsonObject["fetched_until"] ) != null )
				FetchedUntil = (DateTime)jsToken;
			if ( ( jsToken = jsonObject["more_to_follow"] ) != null )
				MoreToFollow = (bool)jsToken;
			if ( ( ( jsToken = jsonObject["devices"] ) != null ) && ( jsToken is JArray ) )
			{
				JArray jsDevices = (JArray)jsToken;
				List<DepDevice> depDeviceList = new List<DepDevice>();
				foreach ( JObject jsDevice in jsDevices )
					depDeviceList.Add( new DepDevice( jsDevice ) );
				Devices = depDeviceList.ToArray();
			}
		}

		public void Merge( DepDeviceList depDeviceList )
		{
			Merge( depDeviceList, false );
		}

		public void Merge( DepDeviceList depDeviceList, bool ignoreDuplicates )
		{
			List<DepDevice> depDeviceListTemp = new List<DepDevice>( Devices );

			foreach ( DepDevice dd in depDeviceList.Devices )
			{
				// With ignoreDuplicates set, a device is skipped when its serial number already
				// appears among this list's devices from before the merge. Two equal serials
				// within the incoming page are both added. Without the flag, every device is
				// appended.
				if ( !ignoreDuplicates || !Devices.Any( d => d.SerialNumber.Equals( dd.SerialNumber ) ) )
					depDeviceListTemp.Add( dd );
			}
			Devices = depDeviceListTemp.ToArray();
			Cursor = depDeviceList.Cursor;
			FetchedUntil = depDeviceList.FetchedUntil;
			MoreToFollow = depDeviceList.MoreToFollow;
		}
	}
}
