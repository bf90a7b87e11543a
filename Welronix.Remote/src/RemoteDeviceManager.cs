/*
 * Keeps an in-process cache of device records fetched from a remote server over a Connection, plus
 * a lazily filled cache of device profiles, and builds lookups, status changes, metadata updates
 * and log writes on top of them. Server calls go through the connection's SyncHandler and block in
 * WaitForResponse until a reply or null arrives. Lookups check the cache under a reader lock and,
 * when the entry is missing, not Full or older than CacheSeconds, call LoadDevice, whose
 * ReadDevice step parses the reply and stores or refreshes the entry under a writer lock. Device
 * events are handed to the thread pool and only adjust cached status, drop entries or mark them
 * Dirty, so the real refetch happens on the next lookup.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Xml;

using Welronix.Log;
using Welronix.Xml;
using Welronix.Util;

using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Event;
using Welronix.Remote.Session;

namespace Welronix.Remote {
    /// <summary>
    /// Handles state information about devices.
    /// </summary>
    public class RemoteDeviceManager : IMessageCallback {

        /// <summary>
        /// Used for all diagnostics; the lookup methods catch exceptions and report them here
        /// instead of rethrowing, and return null or whatever device they already held.
        /// </summary>
        private Logger log;

        /// <summary>
        /// Shared link to the server. The constructor dereferences it directly; LoadDevice,
        /// LoadProfiles and the update and log methods check that it is non-null and Connected
        /// before sending, while SaveDeviceMetadata does not.
        /// </summary>
        private Connection connection;

        /// <summary>
        /// Cached devices are reloaded on read if their LoadState is not Full, or if 
        /// their update time is older than current time minus CacheSeconds.
        /// If cacheSeconds is less or equal than 0, device caching is disabled.
        /// </summary>
        private int cacheSeconds = 30 * 60; // 30 minutes
        /// <summary>
        /// Read and written without locking; a new value applies from the next freshness check.
        /// Example with the default 1800: an entry stamped at 10:00:00 and read at 10:29:59 is 1799
        /// seconds old and served from cache, while at 10:30:00 it is 1800, not below 1800, and is
        /// reloaded.
        /// </summary>
        public int CacheSeconds {
            get { return cacheSeconds; }
            set { cacheSeconds = value; }
        }

        // Cached devices
        private static string UPDATE_TIME_NAME = "x_updatetime";
        /// <summary>
        /// Keyed by the device id taken from the server reply, with "[archived]" appended for
        /// archived copies, so the live and the archived record of one device are separate entries.
        /// Lookups by IMEI, OEMID, serial or AppId scan the values, because there is no index on
        /// those ids.
        /// </summary>
        private Dictionary<string, IDevice> devices = new Dictionary<string, IDevice>();
        /// <summary>
        /// Guards the dictionary: lookups and scans take the reader side, while ReadDevice and
        /// RemoveDevice take the writer side to add or remove entries. Every acquire waits without
        /// timeout (-1) and is released in a finally block.
        /// </summary>
        private ReaderWriterLock devicesLock = new ReaderWriterLock();

        #region Profiles
        // Profile cache filling
        private bool needProfiles = true;
        /// <summary>
        /// Serializes the first profile load so concurrent callers of GetDeviceProfile do not each
        /// request the list; it stays held for the whole network round trip, so other callers wait
        /// until the load ends.
        /// </summary>
        private Object needProfilesLock = new Object();

        // Cached profiles
        private Dictionary<string, DeviceProfile> profiles 
            = new Dictionary<string, DeviceProfile>();
        /// <summary>
        /// Separate from needProfilesLock: readers of the profiles dictionary take its reader side,
        /// and LoadProfiles takes the writer side once per added profile.
        /// </summary>
        private ReaderWriterLock profilesLock = new ReaderWriterLock();

        /// <summary>
        /// Returns the cached profile for profileId, or null when it is unknown or loading failed.
        /// While needProfiles stays true (no connection, non-Ok result, empty list or an
        /// exception), every call retries the whole load before the lookup.
        /// </summary>
        public DeviceProfile GetDeviceProfile(string profileId) {
            DeviceProfile res = null;

            try {
                // load all profiles from server if we have never done it yet (ie  
                // profiles list is empty)
                lock (needProfilesLock) {
                    if (needProfiles) {
                        LoadProfiles();
                    }
                }

                // The lookup runs after the load lock is released, so once the cache is filled,
                // readers here can proceed in parallel.
                profilesLock.AcquireReaderLock(-1);
                try {
                    if (!profiles.TryGetValue(profileId, out res)) {
                        log.Error("RemoteDeviceManager.GetDeviceProfile", "Failed to find, profileId=" + profileId);
                    }
                } finally {
                    profilesLock.ReleaseReaderLock();
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDeviceProfile", e.ToString());
            }
            return res;
        }

        // Assumes needProfilesLock is held
        private void LoadProfiles() {
            // Callers must hold needProfilesLock. Profiles are added to the existing dictionary
            // without clearing it first.
            if (connection != null && connection.Connected) {
                log.Info("RemoteDeviceManager.LoadProfiles", "Requesting DeviceProfiles");

                // Sends the profile-list request and blocks until the reply arrives or a null
                // comes back, which the log reports as a likely timeout.
                IMessage m = connection.SyncHandler.WaitForResponse(
                    connection.MessageHandler.SendGetDeviceProfileList(
                    connection.SyncHandler
                    ));

                if (m != null) {
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws on malformed data; that exception leaves needProfiles true
                    // and is caught and logged by GetDeviceProfile.
                    doc.LoadXml(m.Data);

                    RemoteResult result = RemoteResult.Unknown;
                    result = WelronixMessage.GetResult(doc);
                    if (result == RemoteResult.Ok) {
                        // Profiles are read only from payload/profiles/<DeviceProfile.XMLNODENAME>
                        // elements; anything elsewhere in the reply is ignored.
                        XmlNodeList nodelist = doc.SelectNodes("/payload/profiles/" 
                            + DeviceProfile.XMLNODENAME);

                        if (nodelist != null && nodelist.Count > 0) {
                            foreach (XmlNode node in nodelist) {
                                DeviceProfile profile = new DeviceProfile(node);

                                profilesLock.AcquireWriterLock(-1);
                                try {
                                    // Dictionary.Add throws on a repeated Id, which ends the loop
                                    // with the profiles added so far kept and needProfiles still
                                    // true.
                                    profiles.Add(profile.Id, profile);
                                } finally {
                                    profilesLock.ReleaseWriterLock();
                                }
                            }
                            // Set only when at least one profile was read, so an empty list makes
                            // the next GetDeviceProfile call ask the server again.
                            needProfiles = false;
                        } else {
                            log.Error("RemoteDeviceManager.LoadProfiles", "No Profiles, result=" + result);
                        }
                    } else {
                        log.Error("RemoteDeviceManager.LoadProfiles", "Failed getting profiles, result=" + result);
                    }
                } else {
                    log.Error("RemoteDeviceManager.LoadProfiles", "Response was null - probably timeout");
                }
            } else {
                log.Error("RemoteDeviceManager.LoadProfiles", "Connection null or not logged in");
            }
        }
        #endregion (Profiles)

        /// <summary>
        /// Constructor.
        /// </summary>
        public RemoteDeviceManager(Connection connection, Logger log) {
            this.connection = connection;
            this.log = log;

            // Subscribes this manager to Device events so that OnEvent receives them; the
            // connection must therefore be non-null when constructing.
            this.connection.RegisterListener(this, EventGroup.Device);
        }

        /// <summary>
        /// Signal that a device might need to be updated because there's 
        /// been an event related to the given id. NOTE that the device is
        /// not updated here...it's updated the next time it's needed.
        /// </summary>        
        public void Dirty(string deviceId) {
            // Marks only the entry whose key equals deviceId exactly, so the "[archived]" copy of
            // the same device keeps its state. The reader lock is enough here because the
            // dictionary itself is not changed, only the device's LoadState.
            devicesLock.AcquireReaderLock(-1);
            try {
                IDevice device;
                if (devices.TryGetValue(deviceId, out device)) {
                    ((IDirectoryNode)device).LoadState = LoadState.Dirty;
                    log.Debug("RemoteDeviceManager.Dirty", "Device is dirty, device=" + device);
                }
            } finally {
                devicesLock.ReleaseReaderLock();
            }
        }


        #region GetDevice

        /// <summary>
        /// Get a device based using a particular id (device id, IMEI, OEMID, AppId or serial number)
        /// </summary>
        public IDevice GetDevice(string id, IdType t) {
            // Dispatches on the id type; an IdType value outside the five cases leaves device
            // null. The device id path always asks for the live record.
            IDevice device = null;
            switch (t) {
                case IdType.deviceid:
                    device = GetDevice(id);
                    break;
                case IdType.imei:
                    device = GetDeviceByImei(id);
                    break;
                // IdType.omei is the OEMID case; it reaches GetDeviceByOemid with logging left on.
                case IdType.omei:
                    device = GetDeviceByOemid(id);
                    break;
                case IdType.appid:
                    device = GetDeviceByAppid(id);
                    break;
                case IdType.serial:
                    device = GetDeviceBySerial(id);
                    break;
            }
            return device;
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDevice(string deviceId) {
            // Always looks up the live record, never the archived copy.
            return GetDevice(deviceId, false);
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDevice(string deviceId, bool archived) {
            IDevice device = null;
            // Same key composition as ReadDevice: for id "D1" the live copy is under "D1" and the
            // archived copy under "D1[archived]".
            String q = deviceId + (archived ? "[archived]" : "");
            try {                
                // Assumed stale until the cache proves otherwise; any path that does not clear it
                // ends in a network load.
                bool reload = true;

                //Get device but don't reload if it's cached and set to not reload after timeout
                devicesLock.AcquireReaderLock(-1);
                try {
                    if (devices.TryGetValue(q, out device)) {
                        // Only a Full entry can be served; Dirty or partly loaded entries are
                        // refetched.
                        if (((IDirectoryNode)device).LoadState == LoadState.Full) {
                            // The timestamp is written by ReadDevice; if it is missing the
                            // unboxing cast throws, and the outer catch logs it and returns the
                            // cached instance already held in device.
                            DateTime updateTime = (DateTime) ((DirectoryNode)device).GetMemObject(UPDATE_TIME_NAME);
                            // With cacheSeconds at 0 or below, an age of zero or more never passes
                            // this test, which is how caching is turned off.
                            if (DateTime.Now.Subtract(updateTime).TotalSeconds < cacheSeconds) {
                                log.Debug("RemoteDeviceManager.GetDevice", 
                                    "Found in cache, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                                reload = false;
                            } else {
                                log.Debug("RemoteDeviceManager.GetDevice", 
                                    "Found in cache but device has cache-timeout, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState + " LastUpdated=" + StringUtil.ToCompactTimeString(updateTime));
                            }
                        } else {
                            log.Debug("RemoteDeviceManager.GetDevice", 
                                    "Found in cache but loadstate is not full, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                        }
                    } else {
                        log.Debug("RemoteDeviceManager.GetDevice", "Failed to find device in cache, device=" + device);
                    }
                } finally {
                    devicesLock.ReleaseReaderLock();
                }

                // The reload runs after the reader lock is released, since ReadDevice takes the
                // writer lock on the same dictionary.
                if (reload) {
                    // LoadDevice goes to the server even when a stale copy exists, and ReadDevice
                    // refreshes that same object in place. A null reply makes the result null even
                    // if a copy was cached; if the call throws, the catch returns the stale
                    // instance found above.
                    device = LoadDevice(deviceId, IdType.deviceid, archived, false);
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDevice", e.ToString());
            }
            return device;
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDeviceByOemid(string oemid) {
            return GetDeviceByOemid(oemid, false);
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDeviceByOemid(string oemid, bool suppressLogging) {
            IDevice device = null;
            try {                
                bool reload = true;

                //Get device but don't reload if it's cached and set to not reload after timeout
                devicesLock.AcquireReaderLock(-1);
                try {                    
                    //Now find the device by checking all oemids without expanding query all over the place.
                    foreach (IDevice d in devices.Values) {
                        // Linear scan of every cached entry, archived keys included, taking the
                        // first device whose Oemid matches exactly (ordinal, case-sensitive);
                        // devices with an empty Oemid are skipped.
                        if (StringUtil.HasContent(d.Oemid) && d.Oemid.Equals(oemid)) {
                            device = d;
                            break;
                        }
                    }

                    if (device != null) {
                        // Same freshness rule as GetDevice: the match is served only if Full and
                        // younger than cacheSeconds.
                        if (((IDirectoryNode)device).LoadState == LoadState.Full) {
                            DateTime updateTime = (DateTime) ((DirectoryNode)device).GetMemObject(UPDATE_TIME_NAME);
                            if (DateTime.Now.Subtract(updateTime).TotalSeconds < cacheSeconds) {
                                log.Debug("RemoteDeviceManager.GetDeviceByOemid", 
                                    "Found in cache, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                                reload = false;
                            } else {
                                log.Debug("RemoteDeviceManager.GetDeviceByOemid", 
                                    "Found in cache but device has cache-timeout, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState + " LastUpdated=" + StringUtil.ToCompactTimeString(updateTime));
                            }
                        } else {
                            log.Debug("RemoteDeviceManager.GetDeviceByOemid", 
                                    "Found in cache but loadstate is not full, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                        }
                    } else {
                        log.Debug("RemoteDeviceManager.GetDeviceByOemid", "Failed to find device in cache, oemid=" + oemid);
                    }
                } finally {
                    devicesLock.ReleaseReaderLock();
                }

                if (reload) {
                    // suppressLogging is forwarded only on this path, so a lookup that may miss
                    // can keep ReadDevice quiet; LoadDevice still logs the request, a closed
                    // connection and a null reply.
                    device = LoadDevice(oemid, IdType.omei, false, suppressLogging);
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDeviceByOemid", e.ToString());
            }
            return device;
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDeviceByImei(string imei) {
            IDevice device = null;
            try {                
                bool reload = true;

                //Get device but don't reload if it's cached and set to not reload after timeout
                devicesLock.AcquireReaderLock(-1);
                try {                                        
                    //Now find the device by checking all imeis without expanding query all over the place.
                    foreach (IDevice d in devices.Values) {
                        // Same scan as GetDeviceByOemid but on Imei. The server reply is cached
                        // under its device id, so later IMEI lookups find it only through this
                        // scan.
                        if (StringUtil.HasContent(d.Imei) && d.Imei.Equals(imei)) {
                            device = d;
                            break;
                        }
                    }

                    if (device != null) {
                        if (((IDirectoryNode)device).LoadState == LoadState.Full) {
                            DateTime updateTime = (DateTime) ((DirectoryNode)device).GetMemObject(UPDATE_TIME_NAME);
                            if (DateTime.Now.Subtract(updateTime).TotalSeconds < cacheSeconds) {
                                log.Debug("RemoteDeviceManager.GetDeviceByImei", 
                                    "Found in cache, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                                reload = false;
                            } else {
                                log.Debug("RemoteDeviceManager.GetDeviceByImei", 
                                    "Found in cache but device has cache-timeout, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState + " LastUpdated=" + StringUtil.ToCompactTimeString(updateTime));
                            }
                        } else {
                            log.Debug("RemoteDeviceManager.GetDeviceByImei", 
                                    "Found in cache but loadstate is not full, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                        }
                    } else {
                        log.Debug("RemoteDeviceManager.GetDeviceByImei", "Failed to find device in cache, device=" + device);
                    }
                } finally {
                    devicesLock.ReleaseReaderLock();
                }

                if (reload) {
                    // Loads by IMEI, live record only, with ReadDevice logging left on.
                    device = LoadDevice(imei, IdType.imei);
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDeviceByImei", e.ToString());
            }
            return device;
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDeviceBySerial(string serialNo) {
            IDevice device = null;
            try {                
                bool reload = true;

                //Get device but don't reload if it's cached and set to not reload after timeout
                devicesLock.AcquireReaderLock(-1);
                try {                                        
                    //Now find the device by checking all serials without expanding query all over the place.
                    foreach (IDevice d in devices.Values) {
                        // Same scan again on Serial, exact case-sensitive match, empty serials
                        // skipped.
                        if (StringUtil.HasContent(d.Serial) && d.Serial.Equals(serialNo)) {
                            device = d;
                            break;
                        }
                    }

                    if (device != null) {
                        if (((IDirectoryNode)device).LoadState == LoadState.Full) {
                            DateTime updateTime = (DateTime) ((DirectoryNode)device).GetMemObject(UPDATE_TIME_NAME);
                            if (DateTime.Now.Subtract(updateTime).TotalSeconds < cacheSeconds) {
                                log.Debug("RemoteDeviceManager.GetDeviceBySerial", 
                                    "Found in cache, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                                reload = false;
                            } else {
                                log.Debug("RemoteDeviceManager.GetDeviceBySerial", 
                                    "Found in cache but device has cache-timeout, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState + " LastUpdated=" + StringUtil.ToCompactTimeString(updateTime));
                            }
                        } else {
                            log.Debug("RemoteDeviceManager.GetDeviceBySerial", 
                                    "Found in cache but loadstate is not full, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                        }
                    } else {
                        log.Debug("RemoteDeviceManager.GetDeviceBySerial", "Failed to find device in cache, device=" + device);
                    }
                } finally {
                    devicesLock.ReleaseReaderLock();
                }

                if (reload) {
                    // Loads by serial number, live record only, with logging left on.
                    device = LoadDevice(serialNo, IdType.serial);
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDeviceBySerial", e.ToString());
            }
            return device;
        }

        /// <summary>
        /// Gets a device if it exists. May return null.
        /// </summary>        
        public IDevice GetDeviceByAppid(string appid) {
            IDevice device = null;
            try {                
                bool reload = true;

                //Get device but don't reload if it's cached and set to not reload after timeout
                devicesLock.AcquireReaderLock(-1);
                try {                                        
                    //Now find the device by checking all appids without expanding query all over the place.
                    foreach (IDevice d in devices.Values) {
                        // The AppId is read from the metadata row X_Welronix_AppId rather than a
                        // device property; devices without that row are skipped.
                        MetadataRow row = ((IDirectoryNode)d).Metadata.GetRow("X_Welronix_AppId");
                        // Unlike the other scans this match ignores case using the current
                        // culture, so "abc" and "ABC" select the same device.
                        if (row != null 
                            && StringUtil.HasContent(row.Value) 
                            && row.Value.Equals(appid, StringComparison.CurrentCultureIgnoreCase)) {
                            device = d;
                            break;
                        }
                    }

                    if (device != null) {
                        if (((IDirectoryNode)device).LoadState == LoadState.Full) {
                            DateTime updateTime = (DateTime) ((DirectoryNode)device).GetMemObject(UPDATE_TIME_NAME);
                            if (DateTime.Now.Subtract(updateTime).TotalSeconds < cacheSeconds) {
                                log.Debug("RemoteDeviceManager.GetDeviceByAppid", 
                                    "Found in cache, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                                reload = false;
                            } else {
                                log.Debug("RemoteDeviceManager.GetDeviceByAppid", 
                                    "Found in cache but device has cache-timeout, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState + " LastUpdated=" + StringUtil.ToCompactTimeString(updateTime));
                            }
                        } else {
                            log.Debug("RemoteDeviceManager.GetDeviceByAppid", 
                                    "Found in cache but loadstate is not full, device=" + device + " LoadState=" + ((IDirectoryNode)device).LoadState);
                        }
                    } else {
                        log.Debug("RemoteDeviceManager.GetDeviceByAppid", "Failed to find device in cache, appid=" + appid);
                    }
                } finally {
                    devicesLock.ReleaseReaderLock();
                }

                if (reload) {
                    // Loads by AppId; like the other lookups, the reply is cached under its device
                    // id.
                    device = LoadDevice(appid, IdType.appid);
                }
            } catch (Exception e) {
                log.Error("RemoteDeviceManager.GetDeviceByAppid", e.ToString());
            }
            return device;
        }

        #endregion        


        /// <summary>
        /// Given a device defined by IMEI, OEMID or device's id, this method attempts to add/change 
        /// the specified metadata key / value pair to the device. 
        /// If resulting String value of the operation is true, i.e. success, then the supplied device is modified.
        /// Since it's the domain's responsibility to persist the device, the caller will need to do postDevice. 
        /// </summary>
        /// <param name="deviceId">Device ID of device to update.</param>
        /// <param name="key">Metadata key</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Updated device</returns>
        public IDevice SetDeviceMetadataRow(string deviceId, string key, string value) {
            // Delegates with IdType.deviceid, so the id is matched only as a device id.
            return SetDeviceMetadataRow(deviceId, IdType.deviceid, key, value);
        }

        /// <summary>
        /// Given a device defined by IMEI, OEMID or device's id, this method attempts to add/change 
        /// the specified metadata key / value pair to the device. 
        /// If resulting String value of the operation is true, i.e. success, then the supplied device is modified.
        /// Since it's the domain's responsibility to persist the device, the caller will need to do postDevice. 
        /// </summary>
        /// <param name="uniqueId">Unique id of device to update.</param>
        /// <param name="idType">Type of the unique id</param>
        /// <param name="key">Metadata key</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Updated device</returns>
        public IDevice SetDeviceMetadataRow(string uniqueId, IdType idType, string key, string value) {
            // Fetches the device from the server, sets the metadata key locally and sends the
            // whole device back with SendUpdateDevice. Returns null when the connection is down,
            // the device is not found or the server answers with anything but Ok; otherwise
            // returns the changed device.
            IDevice device = null;
            if (connection != null && connection.Connected) {

                // load device bypassing cache
                device = LoadDevice(uniqueId, idType);
                // LoadDevice returns the instance held in the cache, so the SetValue below changes
                // the cached object too, whatever the server later answers.
                if (device != null) {

                    ((IDirectoryNode)device).Metadata.SetValue(key, value);
                    log.Info("RemoteDeviceManager.SetDeviceMetadataRow", "Updating, device=" + device + " key=" + key + " value=" + value);
                    // The update is sent as the concrete Device.Device type, which is what
                    // ReadDevice creates for new cache entries.
                    IMessage m = connection.SyncHandler.WaitForResponse(
                        connection.MessageHandler.SendUpdateDevice(
                        connection.SyncHandler, device as Device.Device
                        ));

                    if (m != null) {
                        RemoteResult result = WelronixMessage.GetResult(m);
                        if (result != RemoteResult.Ok) {
                            log.Error("RemoteDeviceManager.SetDeviceMetadataRow", "Failed to update, Result=" + result + " device=" + device);
                            device = null;
                        }
                    } else {
                        // A null reply is only logged and the changed device is still returned, so
                        // the return value alone does not tell a timeout from success.
                        log.Error("RemoteDeviceManager.SetDeviceMetadataRow", "Response was null - probably timeout, device=" + device);
                    }
                    // note, it will update the cache because of lifecycle event
            } else {
                    log.Error("RemoteDeviceManager.SetDeviceMetadataRow", string.Format("Failed to find device, Unique id={0} (Id type '{1}')", uniqueId, idType.ToString()));
                }
            } else {
                log.Error("RemoteDeviceManager.SetDeviceMetadataRow", "Connection null or not logged in");
            }
            return device;
        }


        #region SaveDeviceMetadata
        /// <summary>
        /// Sends the metadata on its own, without loading or caching a device, and reports failure
        /// only through the log. There is no connection check or try block here, so a null
        /// connection or a throwing send reaches the caller.
        /// </summary>
        public void SaveDeviceMetadata(Metadata metadata) {

            IMessage m = connection.SyncHandler.WaitForResponse(
                connection.MessageHandler.SendSetMetadata(
                connection.SyncHandler, metadata
                ));

            if (m != null) {
                RemoteResult result = WelronixMessage.GetResult(m);
                if (result != RemoteResult.Ok) {
                    log.Error("RemoteDeviceManager.SaveDeviceMetadata", "Failed to save metadata, Result=" + result + " device id=" + metadata.Id);
                    return;
                }               
            } else {
                log.Error("RemoteDeviceManager.SaveDeviceMetadata", "Response was null - probably timeout, device id=" + metadata.Id);
                return;
            }
           
        }
        #endregion


        #region AddDeviceStatus / RemoveDeviceStatus
        /// <summary>
        /// Add a device status to a device if it doesn't alrady have it. 
        /// </summary>
        public void AddDeviceStatus(string deviceId, DeviceStatus s) {
            // LoadDevice skips the freshness test but refreshes the cached entry, so HasStatus is
            // checked against the server's current flags.
            IDevice device = LoadDevice(deviceId, IdType.deviceid);
            if (device != null) {
                if (!device.HasStatus(s)) {
                    log.Info("RemoteDeviceManager.AddDeviceStatus", "Adding devicestatus, device=" + device + " status=" + s);

                    // The combined flags are built from the current status; when the flag is
                    // already present the HasStatus test above means no request is sent at all.
                    DeviceStatus newStatus = Device.Device.AddStatus(device.Status, s);
                    SetDeviceStatus(device, newStatus);
                }
            } else {
                log.Error("RemoteDeviceManager.AddDeviceStatus", "Failed to find device, deviceId=" + deviceId);
            }

        }

        /// <summary>
        /// Remove a device status from a device if it has it. 
        /// </summary>
        public void RemoveDeviceStatus(string deviceId, DeviceStatus s) {
            // Same fresh load as AddDeviceStatus, so the removal is judged on the server's current
            // flags.
            IDevice device = LoadDevice(deviceId, IdType.deviceid);
            if (device != null) {
                if (device.HasStatus(s)) {
                    log.Info("RemoteDeviceManager.RemoveDeviceStatus", "Removing devicestatus, device=" + device + " status=" + s);

                    // Clears only the given flag from the current status and sends the resulting
                    // full value; nothing is sent if the flag was not set.
                    DeviceStatus newStatus = Device.Device.RemoveStatus(device.Status, s);
                    SetDeviceStatus(device, newStatus);
                }
            } else {
                log.Error("RemoteDeviceManager.RemoveDeviceStatus", "Failed to find device, deviceId=" + deviceId);
            }
        }

        /// <summary>
        /// Sends the complete status value, addressed by the directory NodeId rather than the
        /// device id. On Ok it updates d in place and marks its cache entry Dirty so the next
        /// lookup refetches it; on a failed or null reply d keeps its old status.
        /// </summary>
        public void SetDeviceStatus(IDevice d, DeviceStatus newStatus) {
            if (connection != null && connection.Connected) {
                IMessage m = connection.SyncHandler.WaitForResponse(
                    connection.MessageHandler.SendSetDeviceStatus(
                    connection.SyncHandler, ((IDirectoryNode)d).NodeId, newStatus));

                if (m != null) {
                    RemoteResult result = WelronixMessage.GetResult(m);
                    if (result == RemoteResult.Ok) {
                        d.SetStatus(newStatus);
                        Dirty(d.Id);
                    } else {
                        log.Error("RemoteDeviceManager.SetDeviceStatus", "Failed, Result=" + result + " device=" + d);
                        d = null;
                    }
                } else {
                    log.Error("RemoteDeviceManager.SetDeviceStatus", "Response was null - probably timeout, device=" + d);
                }
            } else {
                log.Error("RemoteDeviceManager.SetDeviceStatus", "Connection null or not logged in");
            }
        }

        #endregion

        #region WriteToLogs
        /// <summary>
        /// Write a message to the device log. 
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <param name="action">The action message type</param>
        /// <param name="message">The message</param>
        public void WriteToDeviceLog(string deviceId, LogDeviceAction action, string message) {
            // The device is looked up through the cache-aware GetDevice only to obtain its Domain
            // for the log entry.
            try {
                if (connection != null && connection.Connected) {
                    IDevice device = GetDevice(deviceId);
                    if (device != null) {
                        // This send does not wait for a reply: unlike the other sends it passes no
                        // SyncHandler and its result is not handed to WaitForResponse.
                        connection.MessageHandler.SendLog(null, ((IDirectoryNode)device).Domain,
                            LogEntity.Device, deviceId, (int)action, message);
                    } else {
                        log.Error("RemoteDeviceManager.WriteToDeviceLog", "Failed to find device, deviceId=" + deviceId);
                    }
                } else {
                    log.Error("RemoteDeviceManager.WriteToDeviceLog", "Connection null or not logged in");
                }
            } catch (Exception) {
                log.Error("RemoteDeviceManager.WriteToDeviceLog",
                    "Failed to write message to device log. DeviceId: " + deviceId
                        + ", message: " + message);
            }
        }

        /// <summary>
        /// Write a message to the deployment log. 
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <param name="deploymentId">Deployment ID</param>
        /// <param name="action">The action message type</param>
        /// <param name="message">The message</param>
        public void WriteToDeploymentLog(string deviceId, string deploymentId, LogDeploymentAction action, string message) {
            try {
                if (connection != null && connection.Connected) {
                    IDevice device = GetDevice(deviceId);
                    if (device != null) {
                        // Passes two entity and id pairs, deployment first and device second,
                        // where WriteToDeviceLog passes only the device pair.
                        connection.MessageHandler.SendLog(null, ((IDirectoryNode)device).Domain,
                            LogEntity.Deployment, deploymentId, LogEntity.Device, deviceId, (int)action, message);
                    } else {
                        log.Error("RemoteDeviceManager.WriteToDeploymentLog", "Failed to find device, deviceId=" + deviceId);
                    }
                } else {
                    log.Error("RemoteDeviceManager.WriteToDeploymentLog", "Connection null or not logged in");
                }
            } catch (Exception) {
                log.Error("RemoteDeviceManager.WriteToDeploymentLog",
                    "Failed to write message to device log. DeviceId: " + deviceId
                        + ", message: " + message);
            }
        }

        #endregion


        #region Private methods

        #region RemoveDevice
        /// <summary>
        /// Takes the writer lock because the dictionary changes; returns the removed device, or
        /// null if nodeId was not a key. Only the exact key goes, so an "[archived]" copy stays
        /// cached.
        /// </summary>
        private IDevice RemoveDevice(string nodeId) {
            IDevice device = null;
            devicesLock.AcquireWriterLock(-1);
            try {
                if (devices.TryGetValue(nodeId, out device)) {
                    log.Debug("RemoteDeviceManager.RemoveDevice", "Removing, device=" + device);
                    devices.Remove(nodeId);
                }
            } finally {
                devicesLock.ReleaseWriterLock();
            }
            return device;
        }
        #endregion


        #region LoadDevice
        /// <summary>
        /// Use to request a device with a given id.
        /// </summary>
        public IDevice LoadDevice(string id, IdType idtype) {
            // Plain load: live record, with logging.
            return LoadDevice(id, idtype, false, false);
        }

        /// <summary>
        /// Use to request a device with a given id.
        /// </summary>
        public IDevice LoadDevice(string id, IdType idtype, bool archived, bool suppressLogging) {
            // Always asks the server, ignoring the cache; ReadDevice merges the reply into the
            // cache. Returns null on a closed connection, a null reply or a non-Ok result;
            // malformed reply XML throws out of here.
            IDevice device = null;

            if (connection != null && connection.Connected) {
                log.Info("RemoteDeviceManager.LoadDevice", "Requesting device, id=" + id + " idtype=" + idtype);

                IMessage m = connection.SyncHandler.WaitForResponse(
                    connection.MessageHandler.SendGetDeviceInfo(
                    connection.SyncHandler, id, idtype, archived
                    ));

                if (m != null) {
                    device = ReadDevice(m, archived, suppressLogging);
                } else {
                    log.Error("RemoteDeviceManager.LoadDevice", "Response was null - probably timeout, id=" + id + " idtype=" + idtype);
                }
            } else {
                log.Error("RemoteDeviceManager.LoadDevice", "Connection null or not logged in");
            }
            return device;
        }        

        #endregion

        #region ReadDevice
        /// <summary>
        /// Parses a device-info reply and stores it. An existing entry is refreshed in place with
        /// XmlRead, so references already handed out see the new data; otherwise a new
        /// Device.Device is added. Either way the entry becomes Full and is stamped with
        /// DateTime.Now, which starts its cacheSeconds window.
        /// </summary>
        private IDevice ReadDevice(IMessage m, bool archived, bool suppressLogging) {
            IDevice device = null;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m.Data);

            RemoteResult result = RemoteResult.Unknown;
            result = WelronixMessage.GetResult(doc);
            if (result == RemoteResult.Ok) {
                XmlNode node = doc.SelectSingleNode("/payload/" + Device.Device.XMLNODENAME);
                if (node != null) {
                    // Cache based on deviceIsd, not NodeId, because we don't answer to the node
                    // id (it's fake), while the deviceid is real and known
                    string deviceId = XmlHelper.GetAttribute(node, "id");
                    // The key comes from the reply's id attribute, not the id that was requested,
                    // so a device loaded by IMEI or serial lands under its device id.
                    String q = deviceId + (archived ? "[archived]" : "");
                    devicesLock.AcquireWriterLock(-1);
                    try {
                        if (devices.TryGetValue(q, out device)) {
                            device.XmlRead(node);
                        } else {
                            device = new Device.Device(node);
                            devices.Add(q, device);
                        }
                        ((IDirectoryNode)device).LoadState = LoadState.Full;
                        ((DirectoryNode)device).SetMemObject(UPDATE_TIME_NAME, DateTime.Now);
                    } finally {
                        devicesLock.ReleaseWriterLock();
                    }
                } else {
                    // suppressLogging silences only the two outcomes reported in this method.
                    if (!suppressLogging) {
                        log.Error("RemoteDeviceManager.ReadDevice", string.Concat("Got response but no Device node, result=", result, " data=", m.Data));
                    }
                }
            } else {
                if (!suppressLogging) {
                    log.Warning("RemoteDeviceManager.ReadDevice", "Failed getting deviceinfo, result=" + result + " data=" + m.Data);
                }
            }
            return device;
        }
        #endregion

        #region AddStatus / RemoveStatus
        /// <summary>
        /// Sets the connect status on the cached entry only; an uncached device is ignored and
        /// nothing is sent to the server. The reader lock suffices because the dictionary is not
        /// changed.
        /// </summary>
        private void AddStatus(string nodeId, DeviceStatus status) {
            devicesLock.AcquireReaderLock(-1);
            try {
                IDevice device;
                if (devices.TryGetValue(nodeId, out device)) {
                    device.AddStatus(status);
                }
            } finally {
                devicesLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Counterpart of AddStatus: clears the status on a cached entry, does nothing for an
        /// uncached one and sends nothing.
        /// </summary>
        private void RemoveStatus(string nodeId, DeviceStatus status) {
            devicesLock.AcquireReaderLock(-1);
            try {
                IDevice device;
                if (devices.TryGetValue(nodeId, out device)) {
                    device.RemoveStatus(status);
                }
            } finally {
                devicesLock.ReleaseReaderLock();
            }
        }
        #endregion

        #endregion

        #region IMessageCallback Members

        /// <summary>
        /// Required by IMessageCallback; incoming session messages are not used here.
        /// </summary>
        public void OnMessage(IDeviceSession deviceSession, IMessage message) { }

        #endregion


        #region IEventListener Members
        /// <summary>
        /// Runs on the connection's I/O thread, so Device events are queued to the thread pool and
        /// this returns at once; events of other groups are dropped. Queued events may be handled
        /// concurrently and out of order.
        /// </summary>
        public void OnEvent(IEvent e) {
            // Do it in a different thread to avoid blocking the I/O thread
            if (e.EventGroup == EventGroup.Device) {
                ThreadPool.QueueUserWorkItem(new WaitCallback(HandleDeviceEvent), e);
            }
        }

        /// <summary>
        /// The state is cast with as, so anything but a DeviceEvent gives null and the next line
        /// throws, which the catch logs.
        /// </summary>
        private void HandleDeviceEvent(Object state) {
            try {
                DeviceEvent e = state as DeviceEvent;
                DeviceEvents eid = (DeviceEvents)e.EventId;
                // Connect and disconnect adjust the cached status, a delete drops the entry, and
                // modify, register or update only mark it Dirty for a later reload; other event
                // ids are ignored. Every case uses e.NodeId as the cache key.
                switch (eid) {
                    case DeviceEvents.DeviceConnected:
                        AddStatus(e.NodeId, DeviceStatus.Connected);
                        break;

                    case DeviceEvents.DeviceDisconnected:
                        RemoveStatus(e.NodeId, DeviceStatus.Connected);
                        break;

                    case DeviceEvents.DeviceDeleted:
                        RemoveDevice(e.NodeId);
                        break;

                    case DeviceEvents.DeviceModified:
                    case DeviceEvents.DeviceRegistered:
                    case DeviceEvents.DeviceUpdated:
                        Dirty(e.NodeId);
                        break;
                }
            } catch (Exception e) {
                log.Exception("RemoteDeviceManager.HandleDeviceEvent", e.ToString());
            }
        }
        #endregion
    }
}
