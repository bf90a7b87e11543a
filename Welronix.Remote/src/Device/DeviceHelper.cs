/*
 * Wraps request/response exchanges with the remote side into blocking calls that create or delete
 * device groups and devices and fetch a device's info. Each method builds a request through the
 * connection's MessageHandler, hands it to SyncHandler.WaitForResponse and reads the reply. A null
 * reply becomes RemoteResult.Timeout; otherwise the result code is taken from the reply. Create
 * and fetch calls parse the reply data as XML and, only on Ok, build the returned object from the
 * matching element under /payload; on any other outcome they return null with the code left in
 * result. Delete calls return true only for Ok.
 */
using System.Xml;
using Welronix.Common;
using Welronix.Remote;

namespace Welronix.Remote.Device
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Builds a new group that carries only the given name and creates it under path in the
        /// connection's own domain. The returned group is built from the server's reply, not the
        /// local instance nd.
        /// </summary>
        public static DeviceGroup AddGroup(Connection connection, string path, string name, out RemoteResult result)
        {
            DeviceGroup nd = DeviceGroup.New();
            nd.Name = name;

            IMessage m = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendCreateDeviceGroup(connection.SyncHandler, path, nd, connection.Domain));

            if (m != null)
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws XmlException if the reply data is not well-formed XML, so a
                // garbled reply surfaces as an exception rather than as a result code.
                doc.LoadXml(m.Data);

                result = WelronixMessage.GetResult(doc);
                if (result == RemoteResult.Ok)
                {
                    // A non-Ok result falls through to return null, with the server's code already
                    // stored in result.
                    return new DeviceGroup(doc.SelectSingleNode("/payload/" + DeviceGroup.XMLNODENAME));
                }
            }
            else
            {
                result = RemoteResult.Timeout;
            }
            return null;

        }

        /// <summary>
        /// Convenience overload that passes a null domain, which the full overload replaces with
        /// connection.Domain.
        /// </summary>
        public static Device AddDevice(Connection connection, string path, Device d, string[] mailRegistrationAddresses, string[] smsRegistrationNumbers, bool createpath, out RemoteResult result)
        {
            return AddDevice(connection, path, d, mailRegistrationAddresses, smsRegistrationNumbers, createpath, null, out result);
        }

        public static Device AddDevice(Connection connection, string path, Device d, string[] mailRegistrationAddresses, string[] smsRegistrationNumbers, bool createpath, string domain, out RemoteResult result)
        {
            // An empty string is treated like null, so both fall back to the connection's domain.
            if (string.IsNullOrEmpty(domain))
                domain = connection.Domain;

            IMessage m = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendCreateDevice(connection.SyncHandler, path, d, mailRegistrationAddresses, smsRegistrationNumbers, createpath, null, domain));

            if (m != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m.Data);

                result = WelronixMessage.GetResult(doc);
                if (result == RemoteResult.Ok)
                {
                    // The returned device is a new object built from the reply; the d passed in is
                    // not updated.
                    return new Device(doc.SelectSingleNode("/payload/" + Device.XMLNODENAME));
                }
            }
            else
            {
                result = RemoteResult.Timeout;
            }
            return null;

        }

        /// <summary>
        /// Gets a device based on its id
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="id"></param>
        /// <param name="idtype"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static Device GetDevice(Connection connection, string id, IdType idtype, out RemoteResult result)
        {
            // Looks the device up by id, and idtype tells the request how to interpret it; the
            // reply must carry a payload device element for a result of Ok.
            IMessage m = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendGetDeviceInfo(connection.SyncHandler, id, idtype));

            if (m != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m.Data);

                result = WelronixMessage.GetResult(doc);
                if (result == RemoteResult.Ok)
                {
                    Device d = new Device(doc.SelectSingleNode("/payload/" + Device.XMLNODENAME));

                    return d;
                }
            }
            else
            {
                result = RemoteResult.Timeout;
            }
            return null;
        }

        public static bool DeleteDevice(Connection connection, string deviceid, out RemoteResult result)
        {
            IMessage m = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendDeleteDevice(connection.SyncHandler, deviceid));

            if (m != null)
            {
                // Delete replies are checked with the message-level GetResult and no payload is
                // read, so only the result code decides the return value.
                result = WelronixMessage.GetResult(m);
                return result == RemoteResult.Ok;

            }
            else
            {
                result = RemoteResult.Timeout;
                return false;
            }
        }

        public static bool DeleteGroup(Connection connection, string path, out RemoteResult result)
        {
            IMessage m = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendDeleteDeviceGroup(connection.SyncHandler, path));

            if (m != null)
            {
                result = WelronixMessage.GetResult(m);
                return result == RemoteResult.Ok;
            }
            else
            {
                result = RemoteResult.Timeout;
                return false;
            }
        }



    }
}
