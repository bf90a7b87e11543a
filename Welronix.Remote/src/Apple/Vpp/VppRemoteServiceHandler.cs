/*
 * Requests Apple VPP operations from a Welronix server as remote-service methods on an AppleVPP
 * domain service, sent through the connection's system handler. Each operation has two forms. One
 * takes a callback sender, checks the service type, builds any XML payload and returns what the
 * send call returns. The other passes the connection's SyncHandler as sender, waits on that return
 * value, treats a null reply as a timeout, checks the result code and reads the XML reply. The
 * service token obtained here is the one VppManager.EstablishSession expects.
 */
using System;
using System.Linq;
using Welronix.Remote.Service;
using System.Xml.Linq;

namespace Welronix.Remote.Apple.Vpp
{
  public class VppRemoteServiceHandler
  {
    /// <summary>
    /// Every member is static, so no instance is ever created.
    /// </summary>
    private VppRemoteServiceHandler() { }

    public static void GetServiceToken(Connection connection, IDomainService domainService, string domain, out string serviceToken)
    {
      serviceToken = "";
      IMessage response = (IMessage)connection.SyncHandler.WaitForResponse(GetServiceToken(connection.SyncHandler, connection, domainService, domain));
      if (response != null)
      {
        RemoteResult remoteResult = WelronixMessage.GetResult(response);

        // A non-Ok result throws, with the raw reply data in the message.
        if (remoteResult != RemoteResult.Ok)
          throw new Exception(string.Format("Get VPP service token failed: {0} ({1})", remoteResult.ToString(), response.Data));

        XElement document = XElement.Parse(response.Data);
        // The token is read from a getservicetokenresponse element that is a direct child of the
        // reply's root. A missing element or a blank token throws VppException.
        XElement servicetokenResponse = document.Elements().FirstOrDefault(e => e.Name == "getservicetokenresponse");

        if (servicetokenResponse == null || string.IsNullOrWhiteSpace(servicetokenResponse.Element("token").Value))
          throw new VppException("Could not find service token in server response");
        serviceToken = servicetokenResponse.Element("token").Value;
      }
      else
        throw new Exception("Get service token failed: Timeout");
    }

    public static string GetServiceToken(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
    {
      // Only AppleVPP domain services are accepted, and this check runs before anything is sent.
      if (domainService.ServiceType != DomainServiceType.AppleVPP)
        throw new Exception("Domain service has an unsupported service type");
      return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetServiceToken", "");
    }

    public static void FlushCache(Connection connection, IDomainService domainService, string domain)
    {
      // Succeeds without reading the reply body once the result is Ok.
      IMessage response = (IMessage)connection.SyncHandler.WaitForResponse(FlushCache(connection.SyncHandler, connection, domainService, domain));
      if (response != null)
      {
        RemoteResult remoteResult = WelronixMessage.GetResult(response);

        if (remoteResult != RemoteResult.Ok)
          throw new Exception(string.Format("Flushing cache failed: {0} ({1})", remoteResult.ToString(), response.Data));

      }
      else
        throw new Exception("Flushing cache failed: Timeout");
    }

    public static string FlushCache(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
    {
      if (domainService.ServiceType != DomainServiceType.AppleVPP)
        throw new Exception("Domain service has an unsupported service type");
      return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "FlushCache", "");
    }

    public static VppUser[] SendInvitation(Connection connection, IDomainService domainService, string domain, VppUser[] users)
    {
      IMessage response = (IMessage)connection.SyncHandler.WaitForResponse(SendInvitation(connection.SyncHandler, connection, domainService, domain, users));
      if (response != null)
      {
        RemoteResult remoteResult = WelronixMessage.GetResult(response);

        if (remoteResult != RemoteResult.Ok)
          throw new Exception(string.Format("Send invitation failed: {0} ({1})", 
            remoteResult.ToString(), 
            response.Data));

        // The reply lists the ids the server invited. The returned array keeps only input users
        // whose ClientUserId appears there, in input order. Example: users A, B and C with invited
        // ids A and C return A and C.
        XElement sendinvitationresponse = XElement.Parse(response.Data).Element("sendinvitationresponse");
        string[] invitedUserIds = sendinvitationresponse.Element("invitedusers").Elements("id").Select(e => e.Value).ToArray();
        return users.Where(u => invitedUserIds.Contains(u.ClientUserId)).ToArray();
      }
      else
        throw new Exception("Send invitation failed: Timeout");
    }

    public static string SendInvitation(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, VppUser[] users)
    {
      if (domainService.ServiceType != DomainServiceType.AppleVPP)
        throw new Exception("Domain service has an unsupported service type");

      // A null or empty list throws before anything is sent. A list whose users all lack an email
      // still sends an empty users element.
      if (users == null || users.Length == 0)
        throw new Exception("User list is null or empty");

      XElement usersElement = new XElement("users");
      // Users without an email are left out of the payload. XElement escapes the id, email and
      // invite URL values when the element is rendered.
      foreach (VppUser u in users)
        if (!string.IsNullOrEmpty(u.Email))
            usersElement.Add(new XElement("user", new XElement("id", u.ClientUserId), new XElement("email", u.Email), new XElement("inviteurl", u.InviteUrl)));

      return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "SendInvitation", RenderPayloadAsXml("sendinvitation", usersElement.ToString()));
    }

    #region Helpers
    /// <summary>
    /// Wraps already-serialized XML in payload and named parent elements by plain concatenation, so
    /// innerPayload goes in unescaped. For example, "sendinvitation" with "&lt;users /&gt;" gives
    /// "&lt;payload&gt;&lt;sendinvitation&gt;&lt;users
    /// /&gt;&lt;/sendinvitation&gt;&lt;/payload&gt;".
    /// </summary>
    private static string RenderPayloadAsXml(string parentNodeName, string innerPayload)
    {
      System.Text.StringBuilder xmlPayloadBuilder = new System.Text.StringBuilder();
      return xmlPayloadBuilder.Append("<payload><").Append(parentNodeName).Append(">").Append(innerPayload).Append("</").Append(parentNodeName).Append("></payload>").ToString();
    }
    #endregion
  }
}
