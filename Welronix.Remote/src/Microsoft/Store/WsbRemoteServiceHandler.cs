using Welronix.Remote.Microsoft.Store;
using Welronix.Remote.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Xml;
using System.Threading;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Welronix.Remote.Microsoft.Store {
    /// <summary>
    /// Class to handle serialising the set of 
    /// Windows Store for Business remote service methods into requests
    /// </summary>
    public class WsbRemoteServiceHandler {

        /// <summary>
        /// Only static members are exposed, so the private constructor keeps callers from creating
        /// instances.
        /// </summary>
        private WsbRemoteServiceHandler() { }

        /// <summary>
        /// Retrieves the Windows Store for Business applications from the remote service,
        /// using the language of the supplied service.
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <returns>List of Windows Store for Business applications</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static List<WsbApplication> GetApplications(Connection connection, IDomainService domainService, string domain) {
            // The cast throws InvalidCastException if the service is not a WindowsStoreService,
            // before the later service type check can run. DateTime.MinValue has zero ticks, so
            // the request carries modifiedsince 0.
            return GetApplications(connection, domainService, domain, ((WindowsStoreService)domainService).Language, DateTime.MinValue);
        }

        /// <summary>
        /// Retrieves the Windows Store for Business applications from the remote service.
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="language">The locale 'en-gb' language identifier to query the service data for</param>
        /// <param name="modifiedSince">A min date to filter with for changes to the results</param>
        /// <returns>List of Windows Store for Business applications</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static List<WsbApplication> GetApplications(Connection connection, IDomainService domainService, string domain, string language, DateTime modifiedSince) {
            // This blocks until the reply arrives. A null message means the wait ran out, and that
            // is reported as a timeout rather than as an empty list.
            IMessage m = connection.SyncHandler.WaitForResponse(GetApplications(connection.SyncHandler, connection, domainService, domain, language, modifiedSince));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    // A non-Ok result raises a plain Exception, not a WsbException, so a caller
                    // catching only WsbException will miss remote failures.
                    throw new Exception(String.Format("Failed to get applications: {0} ({1})", rr.ToString(), m.Data));
                }

                List<WsbApplication> deserialisedApplications = new List<WsbApplication>();
                
                XmlDocument doc = new XmlDocument();
                // Setting the resolver to null keeps the loaded reply from fetching external
                // entities or DTDs.
                doc.XmlResolver = null;
                doc.LoadXml(m.Data);
                WsbApplication deserialisedApplication;

                // WSB object nodes
                XmlNodeList objectsToProcess = doc.SelectNodes("//getapplicationsresponse/wsbapplication");
                // An Ok reply with no wsbapplication nodes is treated as an error, so an empty
                // catalogue throws instead of returning an empty list.
                if (objectsToProcess != null && objectsToProcess.Count > 0) {
                    foreach (XmlNode n in objectsToProcess) {
                        deserialisedApplication = new WsbApplication();
                        // Nodes that XmlRead rejects are skipped without notice, so the returned
                        // list can be shorter than the node count. It can even be empty when nodes
                        // were present.
                        if (deserialisedApplication.XmlRead(n)) {
                            deserialisedApplications.Add(deserialisedApplication);
                        }
                    }
                    return deserialisedApplications;
                } else {
                    throw new WsbException("Expected WsbApplication objects but got invalid/empty response");
                }
            } else {
                throw new WsbException("GetApplications failed: Timeout");
            }
        }
      
        /// <summary>
        /// Sends the request to retrieve the Windows Store for Business applications
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="language">The locale language identifier to query the service data for</param>
        /// <param name="modifiedSince">A min date to filter with for changes to the results</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="WsbException">When the domain service is not a Windows Store service</exception>
        public static string GetApplications(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string language, DateTime modifiedSince) {
            // The service type must be checked before anything is sent. Every request builder
            // repeats this check, because the builders can also be called directly with a custom
            // callback.
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                throw new WsbException("Domain service has an unsupported service type");
            }

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender,
                domain,
                domainService.ServiceId,
                "GetApplications",
                RenderPayloadAsXml("getapplications", String.Format("<language>{0}</language><modifiedsince>{1}</modifiedsince>",
                    language,
                    modifiedSince.Ticks)));
        }

        /// <summary>
        /// Retrieves the seats for the supplied product keys
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKeys">List of product keys to get the seats for</param>
        /// <returns>List of seats relating to the supplied product keys</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static List<WsbSeatDetails> GetSeats(Connection connection, IDomainService domainService, string domain, List<WsbProductKey> productKeys) {
            // This follows the same pattern as GetApplications: a null message is a timeout, a
            // non-Ok result is a plain Exception, and zero seat nodes throw.
            IMessage m = connection.SyncHandler.WaitForResponse(GetSeats(connection.SyncHandler, connection, domainService, domain, productKeys));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    throw new Exception(string.Format("Failed to get seats: {0} ({1})", rr.ToString(), m.Data));
                }

                List<WsbSeatDetails> deserialisedSeats = new List<WsbSeatDetails>();

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(m.Data);
                WsbSeatDetails deserialisedSeat;

                // WSB object nodes
                XmlNodeList objectsToProcess = doc.SelectNodes("//getseatsresponse/wsbseat");
                if (objectsToProcess != null && objectsToProcess.Count > 0) {
                    foreach (XmlNode n in objectsToProcess) {
                        deserialisedSeat = new WsbSeatDetails();
                        if (deserialisedSeat.XmlRead(n)) {
                            deserialisedSeats.Add(deserialisedSeat);
                        }
                    }
                    return deserialisedSeats;
                } else {
                    throw new WsbException("Expected WsbSeatDetails objects but got invalid/empty response");
                }
            } else {
                throw new WsbException("GetSeats failed: Timeout");
            }
        }

        /// <summary>
        /// Sends the request to retrieve the seats for the supplied product keys
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKeys">List of product keys to get the seats for</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="WsbException">When the service type is unsupported or no product keys are given</exception>
        public static string GetSeats(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, List<WsbProductKey> productKeys) {
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                throw new WsbException("Domain service has an unsupported service type");
            }
            // An empty key list is rejected here rather than sending a request that would return
            // no seats.
            if (productKeys == null || productKeys.Count == 0) {
                throw new WsbException("No product keys provided");
            }

            XmlDocument doc = new XmlDocument();
            // A temporary root element collects the product key nodes, and only its InnerXml is
            // sent. Two keys therefore become two sibling elements directly under getseats.
            XmlNode wrapper = doc.AppendChild(doc.CreateElement("root"));
            productKeys.ForEach(delegate(WsbProductKey pk) { wrapper.AppendChild(pk.XmlWrite(doc, XmlWriteType.Normal)); });

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender, 
                domain,
                domainService.ServiceId, 
                "GetSeats",
                RenderPayloadAsXml("getseats", doc.DocumentElement.InnerXml));
        }

        /// <summary>
        /// Retrieves the seats assigned to a user
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>List of seats assigned to the user</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static List<WsbSeatDetails> GetSeatsAssignedToUser(Connection connection, IDomainService domainService, string domain, string userPrincipalName) {
            // A user with no seats gets an Ok reply with no wsbseat nodes, and that throws the
            // invalid/empty WsbException instead of returning an empty list.
            IMessage m = connection.SyncHandler.WaitForResponse(GetSeatsAssignedToUser(connection.SyncHandler, connection, domainService, domain, userPrincipalName));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    throw new Exception(string.Format("Failed to get seats assigned to user '{0}': {1} ({2})", userPrincipalName, rr.ToString(), m.Data));
                }

                List<WsbSeatDetails> deserialisedSeats = new List<WsbSeatDetails>();

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(m.Data);
                WsbSeatDetails deserialisedSeat;

                // WSB object nodes
                XmlNodeList objectsToProcess = doc.SelectNodes("//getseatsassignedtouserresponse/wsbseat");
                if (objectsToProcess != null && objectsToProcess.Count > 0) {
                    foreach (XmlNode n in objectsToProcess) {
                        deserialisedSeat = new WsbSeatDetails();
                        if (deserialisedSeat.XmlRead(n)) {
                            deserialisedSeats.Add(deserialisedSeat);
                        }
                    }
                    return deserialisedSeats;
                } else {
                    throw new WsbException("Expected WsbSeatDetails objects but got invalid/empty response");
                }
            } else {
                throw new WsbException("GetSeatsAssignedToUser failed: Timeout");
            }
        }

        /// <summary>
        /// Sends the request to retrieve the seats assigned to a user
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="WsbException">When the service type is unsupported or no user is given</exception>
        public static string GetSeatsAssignedToUser(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string userPrincipalName) {
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                throw new WsbException("Domain service has an unsupported service type");
            }
            if (string.IsNullOrEmpty(userPrincipalName)) {
                throw new WsbException("No user principal name provided");
            }

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender,
                domain,
                domainService.ServiceId,
                "GetSeatsAssignedToUser",
                RenderPayloadAsXml("getseatsassignedtouser", string.Format("<upn>{0}</upn>", System.Security.SecurityElement.Escape(userPrincipalName))));
        }

        /// <summary>
        /// Assigns a seat for a product to a user
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKey">Product key object</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>The assigned seat</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static WsbSeatDetails AssignSeat(Connection connection, IDomainService domainService, string domain, WsbProductKey productKey, string userPrincipalName) {
            // Only the first wsbseat node is read. If XmlRead rejects it, the method throws
            // instead of returning null.
            IMessage m = connection.SyncHandler.WaitForResponse(AssignSeat(connection.SyncHandler, connection, domainService, domain, productKey, userPrincipalName));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    throw new Exception(string.Format("Failed to assign seat to user '{0}': {1} ({2})", userPrincipalName, rr.ToString(), m.Data));
                }

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(m.Data);

                // WSB object node
                XmlNode objectNode = doc.SelectSingleNode("//assignseatresponse/wsbseat");
                if (objectNode != null) {
                    WsbSeatDetails deserialisedSeat = new WsbSeatDetails();
                    if (deserialisedSeat.XmlRead(objectNode)) {
                        return deserialisedSeat;
                    }
                    else {
                        throw new WsbException("Failed to deserialize WsbSeatDetails object");
                    }
                } else {
                    throw new WsbException("Expected WsbSeatDetails objects but got invalid/empty response");
                }
            } else {
                throw new WsbException("AssignSeat failed: Timeout");
            }
        }

        /// <summary>
        /// Sends the request to assign a seat for a product to a user
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKey">Product key object</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="WsbException">When the service type is unsupported or an argument is missing</exception>
        public static string AssignSeat(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, WsbProductKey productKey, string userPrincipalName) {
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                throw new WsbException("Domain service has an unsupported service type");
            }
            if (productKey == null) {
                throw new WsbException("No product key provided");
            }
            if (string.IsNullOrEmpty(userPrincipalName)) {
                throw new WsbException("No user principal name provided");
            }

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender,
                domain,
                domainService.ServiceId,
                "AssignSeat",
                RenderPayloadAsXml("assignseat", string.Format("<upn>{0}</upn>",
                System.Security.SecurityElement.Escape(userPrincipalName)) + productKey.XmlWrite(new XmlDocument(), XmlWriteType.Normal).OuterXml));
        }

        /// <summary>
        /// Reclaims a seat for a product from a user
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKey">Product key object</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>The reclaimed seat</returns>
        /// <exception cref="WsbException">When the response is invalid, empty or times out</exception>
        public static WsbSeatDetails ReclaimSeat(Connection connection, IDomainService domainService, string domain, WsbProductKey productKey, string userPrincipalName) {
            // This mirrors AssignSeat, except the reply is expected under reclaimseatresponse.
            IMessage m = connection.SyncHandler.WaitForResponse(ReclaimSeat(connection.SyncHandler, connection, domainService, domain, productKey, userPrincipalName));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    throw new Exception(string.Format("Failed to reclaim seat from user '{0}': {1} ({2})", userPrincipalName, rr.ToString(), m.Data));
                }

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(m.Data);

                // WSB object node
                XmlNode objectNode = doc.SelectSingleNode("//reclaimseatresponse/wsbseat");
                if (objectNode != null) {
                    WsbSeatDetails deserialisedSeat = new WsbSeatDetails();
                    if (deserialisedSeat.XmlRead(objectNode)) {
                        return deserialisedSeat;
                    } else {
                        throw new WsbException("Failed to deserialize WsbSeatDetails object");
                    }
                } else {
                    throw new WsbException("Expected WsbSeatDetails objects but got invalid/empty response");
                }
            } else {
                throw new WsbException("ReclaimSeat failed: Timeout");
            }
        }

        /// <summary>
        /// Sends the request to reclaim a seat for a product from a user
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <param name="productKey">Product key object</param>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="WsbException">When the service type is unsupported or an argument is missing</exception>
        public static string ReclaimSeat(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, WsbProductKey productKey, string userPrincipalName) {
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                throw new WsbException("Domain service has an unsupported service type");
            }
            if (productKey == null) {
                throw new WsbException("No product key provided");
            }
            if (string.IsNullOrEmpty(userPrincipalName)) {
                throw new WsbException("No user principal name provided");
            }

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender,
                domain,
                domainService.ServiceId,
                "ReclaimSeat",
                RenderPayloadAsXml("reclaimseat", string.Format(
                    "<upn>{0}</upn>",
                    System.Security.SecurityElement.Escape(userPrincipalName)) + productKey.XmlWrite(new XmlDocument(), XmlWriteType.Normal).OuterXml));
        }

        /// <summary>
        /// Flushes the cache of the remote service
        /// </summary>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <exception cref="Exception">When the flush fails or times out</exception>
        public static void FlushCache(Connection connection, IDomainService domainService, string domain) {
            // Only the result code is checked, and any reply data is ignored. Failures and
            // timeouts raise a plain Exception, not a WsbException.
            IMessage m = connection.SyncHandler.WaitForResponse(FlushCache(connection.SyncHandler, connection, domainService, domain));
            if (m != null) {
                RemoteResult rr = WelronixMessage.GetResult(m);
                if (rr != RemoteResult.Ok) {
                    throw new Exception(string.Format("Flushing cache failed: {0} ({1})", rr.ToString(), m.Data));
                }
            } else {
                throw new Exception("Flushing cache failed: Timeout");
            }
        }

        /// <summary>
        /// Sends the request to flush the cache of the remote service
        /// </summary>
        /// <param name="sender">Callback to receive the response</param>
        /// <param name="connection">The remote connection for the server request to be sent over</param>
        /// <param name="domainService">Windows Store service on a responding machine</param>
        /// <param name="domain">Domain context to carry out the operation in</param>
        /// <returns>The result of sending the request</returns>
        /// <exception cref="Exception">When the domain service is not a Windows Store service</exception>
        public static string FlushCache(IMessageCallback sender, Connection connection, IDomainService domainService, string domain) {
            if (domainService.ServiceType != DomainServiceType.WindowsStore) {
                // This throws a plain Exception, unlike the other builders, which throw
                // WsbException for the same condition.
                throw new System.Exception("Domain service has an unsupported service type");
            }

            // Send the command
            return connection.SystemHandler.SendProcessRemoteServiceMethod(
                sender,
                domain,
                domainService.ServiceId,
                "FlushCache",
                "");
        }

        /// <summary>
        /// Constructs a request payload
        /// </summary>
        /// <param name="parentNodeName">Name of the parent XML node for the payload</param>
        /// <param name="innerPayload">The payload</param>
        /// <returns>XML string containing the payload</returns>
        private static string RenderPayloadAsXml(string parentNodeName, string innerPayload) {
            // The parent name is emitted without validation, so it must be a valid XML element
            // name. For example, "getseats" with inner "<x/>" gives
            // <payload><getseats><x/></getseats></payload>.
            StringBuilder xmlPayload = new StringBuilder();
            return xmlPayload.Append("<payload>")
                .Append("<").Append(parentNodeName).Append(">")
                .Append(innerPayload)
                .Append("</").Append(parentNodeName).Append(">")
                .Append("</payload>").ToString();
        }
    }
}
