/*
 * Sends Apple DEP commands to a remote service as XML payloads and reads the replies. Each command
 * has a sending overload that validates its input, wraps the method data in a payload element and
 * returns what SendProcessRemoteServiceMethod returns. A blocking overload passes that value to a
 * sync handler's WaitForResponse. A null response is reported as a timeout, and any result other
 * than Ok throws with the result and the response data. The profile and disown commands parse
 * DepDeviceResult elements out of the reply.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Service;
using Welronix.Xml;

namespace Welronix.Remote.Apple.Dep {
	public class DepRemoteServiceHandler {
		/// <summary>
		/// The constructor is private, and the class is used through its static methods.
		/// </summary>
		private DepRemoteServiceHandler() { }

		public static void Synchronize(Connection connection, IDomainService domainService, string domain, bool forceFullSync) {
			IMessage response = connection.SyncHandler.WaitForResponse(DepRemoteServiceHandler.Synchronize(connection.SyncHandler, connection, domainService, domain, forceFullSync));
			if (response != null) {
				RemoteResult result = WelronixMessage.GetResult(response);
				if (result != RemoteResult.Ok) {
					throw new Exception(String.Format("Synchronization failed: {0} ({1})", result.ToString(), response.Data));
				}
			} else throw new Exception("Synchronization failed: Timeout");
		}

		public static DepDeviceResult[] AssignProfile(Connection connection, IDomainService domainService, string domain, string profileUuid, string[] serialNumbers) {
			// AssignProfile gets its own sync handler whose wait grows with the batch: 90000 plus
			// 5000 per serial number, so 10 serials give 140000.
			RemoteSyncHandler syncHandler = new RemoteSyncHandler(90000 + serialNumbers.Length * 5000);
			IMessage response = syncHandler.WaitForResponse(DepRemoteServiceHandler.AssignProfile(syncHandler, connection, domainService, domain, profileUuid, serialNumbers));
			if (response != null) {
				RemoteResult result = WelronixMessage.GetResult(response);
				if (result != RemoteResult.Ok) {
					throw new Exception(String.Format("Assign profile failed: {0} ({1})", result.ToString(), response.Data));
				} else return DepRemoteServiceHandler.RenderDepDeviceResultFromXml(response.Data, "assignprofileresponse");
			} else throw new Exception("Assign profile failed: Timeout");
		}

		public static string AssignProfile(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string profileUuid, string[] serialNumbers) {
			// The profile UUID is checked before the shared validation, so a missing UUID is
			// reported even when the service type or serial list is also invalid.
			if (String.IsNullOrEmpty(profileUuid))
				throw new Exception("Profile uuid must be provided");

			DepRemoteServiceHandler.ValidateRemoteServiceParameters(domainService, serialNumbers);

			// The inner payload is the profile element followed by the serial list, for example
			// <profileuuid>P</profileuuid><serialnumbers><sn>A</sn></serialnumbers>.
			string innerPayload = String.Format("<profileuuid>{0}</profileuuid>", profileUuid) +
														DepRemoteServiceHandler.RenderSerialNumbersAsXml(serialNumbers);

			return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "AssignProfile",
				DepRemoteServiceHandler.RenderPayloadAsXml("assignprofile", innerPayload));
		}

		public static string Synchronize(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, bool forceFullSync) {
			// Synchronize checks only the service type, since it carries no serial numbers.
			if (domainService.ServiceType != DomainServiceType.AppleDEP)
				throw new Exception("Domain service has an unsupported service type");

			// Convert.ToString on a bool gives True or False, lowered here so the payload carries
			// <forcefullsync>true</forcefullsync> or false.
			string payload = DepRemoteServiceHandler.RenderPayloadAsXml("synchronize", String.Format("<forcefullsync>{0}</forcefullsync>", Convert.ToString(forceFullSync).ToLower()));
			return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "Synchronize", payload);
		}

		public static void SynchronizeDevice(Connection connection, IDomainService domainService, string domain, IDevice[] devices) {
			// Devices with a null or empty Serial are dropped; if none remain, the sending
			// overload rejects the empty array.
			string[] serialNumbers = devices.Where(d => !String.IsNullOrEmpty(d.Serial)).Select(d => d.Serial).ToArray();

			SynchronizeDevice(connection, domainService, domain, serialNumbers);
		}

		public static void SynchronizeDevice(Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			// Unlike the profile calls, device synchronization waits on the connection's sync
			// handler rather than on a handler created per call.
			IMessage response = connection.SyncHandler.WaitForResponse(DepRemoteServiceHandler.SynchronizeDevice(connection.SyncHandler, connection, domainService, domain, serialNumbers));
			if (response != null) {
				RemoteResult result = WelronixMessage.GetResult(response);
				if (result != RemoteResult.Ok) {
					throw new Exception(String.Format("Device synchronization failed: {0} ({1})", result.ToString(), response.Data));
				}
			} else throw new Exception("Synchronization failed: Timeout");
		}

		public static string SynchronizeDevice(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, IDevice[] devices) {
			// This overload rejects a null or empty device list before filtering out devices
			// without a serial.
			if (devices == null || devices.Length == 0)
				throw new Exception("Device list is null or empty");

			string[] serialNumbers = devices.Where(d => !String.IsNullOrEmpty(d.Serial)).Select(d => d.Serial).ToArray();

			return DepRemoteServiceHandler.SynchronizeDevice(sender, connection, domainService, domain, serialNumbers);
		}

		public static string SynchronizeDevice(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			if (domainService.ServiceType != DomainServiceType.AppleDEP)
				throw new Exception("Domain service has an unsupported service type");

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new Exception("One or more valid serial numbers must be provided");

			string payload = DepRemoteServiceHandler.RenderPayloadAsXml("synchronizedevice", DepRemoteServiceHandler.RenderSerialNumbersAsXml(serialNumbers));
			return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "SynchronizeDevice", payload);
		}

		/// <summary>
		/// Builds the same SynchronizeDevice request as a WelronixMessage without sending it,
		/// leaving delivery to the caller.
		/// </summary>
		public static IMessage RenderSynchronizeDeviceMessage(IDomainService domainService, string domain, string[] serialNumbers) {
			if (domainService.ServiceType != DomainServiceType.AppleDEP)
				throw new Exception("Domain service has an unsupported service type");

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new Exception("One or more valid serial numbers must be provided");

			string innerPayload = DepRemoteServiceHandler.RenderPayloadAsXml("synchronizedevice", DepRemoteServiceHandler.RenderSerialNumbersAsXml(serialNumbers));
			// The outer payload names the domain and embeds the service's data-only XML. A method
			// element named SynchronizeDevice then wraps the rendered inner payload.
			string outerPayload = string.Format("<payload><domain name=\"{0}\">{1}<method name=\"{2}\">{3}</method></domain></payload>",
				domain, domainService.XmlWrite(new XmlDocument(), XmlWriteType.DataOnly).OuterXml, "SynchronizeDevice", innerPayload);

			return new WelronixMessage("processremoteservicemethod", "DeviceHandler", "549B0757-A1A9-43DF-A163-51B2E884780F", outerPayload, false);
		}

		public static DepDeviceResult[] RemoveProfile(Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			// Same timeout scaling as AssignProfile: 90000 plus 5000 per serial number, so 4
			// serials give 110000.
			RemoteSyncHandler syncHandler = new RemoteSyncHandler(90000 + serialNumbers.Length * 5000);
			IMessage response = syncHandler.WaitForResponse(DepRemoteServiceHandler.RemoveProfile(syncHandler, connection, domainService, domain, serialNumbers));
			if (response != null) {
				RemoteResult result = WelronixMessage.GetResult(response);
				if (result != RemoteResult.Ok) {
					throw new Exception(String.Format("Remove profile failed: {0} ({1})", result.ToString(), response.Data));
				} else return DepRemoteServiceHandler.RenderDepDeviceResultFromXml(response.Data, "removeprofileresponse");
			} else throw new Exception("Remove profile failed: Timeout");
		}

		public static string RemoveProfile(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			DepRemoteServiceHandler.ValidateRemoteServiceParameters(domainService, serialNumbers);

			string innerPayload = DepRemoteServiceHandler.RenderSerialNumbersAsXml(serialNumbers);

			return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "RemoveProfile",
				DepRemoteServiceHandler.RenderPayloadAsXml("removeprofile", innerPayload));
		}

		public static DepDeviceResult[] DisownDevices(Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			// DisownDevices waits on the connection's sync handler, so its wait is not scaled here
			// by the number of serial numbers.
			IMessage response = connection.SyncHandler.WaitForResponse(DepRemoteServiceHandler.DisownDevices(connection.SyncHandler, connection, domainService, domain, serialNumbers));
			if (response != null) {
				RemoteResult result = WelronixMessage.GetResult(response);
				if (result != RemoteResult.Ok) {
					throw new Exception(String.Format("Disown devices failed: {0} ({1})", result.ToString(), response.Data));
				} else return DepRemoteServiceHandler.RenderDepDeviceResultFromXml(response.Data, "disowndevicesresponse");
			} else throw new Exception("Disown devices failed: Timeout");
		}

		public static string DisownDevices(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string[] serialNumbers) {
			DepRemoteServiceHandler.ValidateRemoteServiceParameters(domainService, serialNumbers);

			string innerPayload = DepRemoteServiceHandler.RenderSerialNumbersAsXml(serialNumbers);

			return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "DisownDevices",
				DepRemoteServiceHandler.RenderPayloadAsXml("disowndevices", innerPayload));
		}

		/// <summary>
		/// Shared check for the serial-number commands. An array holding only null or empty strings
		/// passes, and RenderSerialNumbersAsXml then emits an empty
		/// &lt;serialnumbers&gt;&lt;/serialnumbers&gt;.
		/// </summary>
		private static void ValidateRemoteServiceParameters(IDomainService domainService, string[] serialNumbers) {
			if (domainService.ServiceType != DomainServiceType.AppleDEP)
				throw new Exception("Domain service has an unsupported service type");

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new Exception("Serial numbers array must not be null or empty");
		}

		/// <summary>
		/// Wraps content as &lt;payload&gt;&lt;name&gt;content&lt;/name&gt;&lt;/payload&gt;; the
		/// name removeprofile, for example, gives
		/// &lt;payload&gt;&lt;removeprofile&gt;...&lt;/removeprofile&gt;&lt;/payload&gt;.
		/// </summary>
		private static string RenderPayloadAsXml(string parentNodeName, string innerPayload) {
			StringBuilder payloadBuilder = new StringBuilder();

			return payloadBuilder
				.Append("<payload><")
				.Append(parentNodeName)
				.Append(">")
				.Append(innerPayload)
				.Append("</")
				.Append(parentNodeName)
				.Append("></payload>")
				.ToString();
		}

		private static string RenderSerialNumbersAsXml(string[] serialNumbers) {
			StringBuilder payloadBuilder = new StringBuilder();

			// Begin serial numbers
			payloadBuilder.Append("<serialnumbers>");

			// Add serial numbers
			foreach (var serialNumber in serialNumbers) {
				// Null or empty entries are skipped, so the output can hold fewer <sn> elements
				// than the input array, or none at all.
				if (!String.IsNullOrEmpty(serialNumber)) {
					payloadBuilder.Append("<sn>")
						.Append(serialNumber)
						.Append("</sn>");
				}
			}

			// End serial numbers
			payloadBuilder.Append("</serialnumbers>");

			return payloadBuilder.ToString();
		}

		/// <summary>
		/// Loads the reply and collects each depdeviceresult element directly under an element
		/// named parentNodeName, at any depth. Each one is read through DepDeviceResult.XmlRead in
		/// document order.
		/// </summary>
		private static DepDeviceResult[] RenderDepDeviceResultFromXml(string xml, string parentNodeName) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			XmlNodeList resultNodes = doc.SelectNodes("//" + parentNodeName + "/depdeviceresult");
			// A reply with no matching elements is treated as an error rather than returned as an
			// empty array.
			if (resultNodes != null && resultNodes.Count > 0) {
				DepDeviceResult[] result = new DepDeviceResult[resultNodes.Count];
				DepDeviceResult tmpField;
				int current = 0;

				foreach (XmlNode node in resultNodes) {
					tmpField = new DepDeviceResult();
					tmpField.XmlRead(node);
					result[current++] = tmpField;
				}

				return result;
			} else throw new Exception("Expected DepDeviceResult objects but got invalid/empty response");
		}
	}
}
