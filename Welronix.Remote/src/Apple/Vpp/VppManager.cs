/*
 * Sends VPP commands as JSON POSTs and returns the reply text only after it passes the service's
 * status check. Each command's URL comes from the shared VppServiceConfiguration cache, which is
 * fetched on first use and also supplies fallback error messages. When a reply reports that a URL
 * has moved, the configuration is refetched and the command is repeated once. EstablishSession
 * runs the client-configuration command and wraps its parsed result, this manager and the token in
 * a session.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Welronix.Remote.Apple.Vpp
{
    /// <summary>Encapsulates access the VPP webservices. In order to access the VPP stores,
    ///  an adssociated server must issue a service token using the <see cref="VppRemoteServiceHandler.GetServiceToken"/> RemoteServices method.
    /// </summary>
    public class VppManager
    {

    #region Properties

    /// <summary>
    /// The HTTP User-Agent header value that is used when contacting the VPP webservices
    /// </summary>
    public string UserAgent { get; set; }

    /// <summary>
    /// The URL of the VPP service configuration, which names every other VPP service URL
    /// </summary>
    public static string ServiceConfigurationUrl
    {
      get { return VppServiceConfiguration.ServiceConfigurationUrl; }
      // The setter goes to the shared configuration, so it affects every manager and clears the
      // fetch time; the next command then refetches the service list from the new URL.
      set { VppServiceConfiguration.ServiceConfigurationUrl = value; }
    }
    #endregion

    #region Constructors and destructors

    public VppManager()
    {
      UserAgent = "";
    }

    #endregion

    #region Methods

    public VppSession EstablishSession(string serviceToken)
    {
      VppClientConfiguration vppClientConfiguration = new VppClientConfiguration(PerformCommand(VppCommand.ClientConfiguration, serviceToken));
      return new VppSession(this, vppClientConfiguration, serviceToken);
    }

    public string PerformCommand(VppCommand vppCommand, string serviceToken)
    {
      return PerformCommand(vppCommand, serviceToken, null);
    }

    public string PerformCommand(VppCommand vppCommand, string serviceToken, VppParameters vppParameters)
    {
      return PerformCommand(vppCommand, serviceToken, vppParameters, true);
    }

    /// <summary>
    /// allowRefetchServiceUrls is true from the public overloads and false on the retry, which
    /// limits moved-URL recovery to one extra attempt.
    /// </summary>
    private string PerformCommand(VppCommand vppCommand, string serviceToken, VppParameters vppParameters, bool allowRefetchServiceUrls)
    {
      HttpWebRequest request = null;
      HttpWebResponse response = null;

      string serviceUrl;
      // The URL lookup fetches the configuration over the network on first use. A tag the cache
      // lacks is reported here, before the token is checked.
      if (!VppServiceConfiguration.TryGetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(vppCommand), out serviceUrl))
        throw new VppException(string.Format("No VPP service url found for VPP command '{0}'", vppCommand.ToString()));

      if (string.IsNullOrEmpty(serviceToken))
        throw new VppException("A service token (stoken) must be provided to perform a VPP command");
        
      try
      {
        // Build the HTTP POST request
        request = (HttpWebRequest)WebRequest.Create(serviceUrl);
        request.Method = "POST";
        request.UserAgent = UserAgent;
        request.ContentType = "application/json;charset=UTF8";
        request.KeepAlive = true;

        // Caller parameters are written first and sToken last. JObject.Add throws on a duplicate
        // name, so a parameter already named sToken fails the call, and the general handler wraps
        // that failure as a VppException.
        JObject parameters = new JObject();
        if (vppParameters != null)
          foreach (KeyValuePair<string, object> parameter in vppParameters)
            parameters.Add(parameter.Key, JToken.FromObject(parameter.Value));
        parameters.Add("sToken", serviceToken);

        byte[] bytes = Encoding.UTF8.GetBytes(parameters.ToString(Formatting.None));
        // ContentLength must be set before GetRequestStream, because HttpWebRequest rejects the
        // change once the stream has been obtained.
        request.ContentLength = bytes.Length;

        Stream stream = request.GetRequestStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Close();

        // Read response
        response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK)
        {
          string content = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
          if (response.ContentType.StartsWith("application/json"))
          {
            // VerifyResponse throws on error replies, so only content that passed the status check
            // is returned.
            VerifyResponse(content);
            return content;
          }
          else
            throw new Exception("Expected content type 'application/json' but got '" + response.ContentType + "'");
        }
        else
          throw new Exception(string.Format("VPP command '{0}' request failed - {1}: {2}", vppCommand.ToString(), response.StatusCode, response.StatusDescription));
      }
      catch (WebException webException)
      {
        // Non-success HTTP codes arrive here as a WebException. When the server sent a body, it is
        // appended to the message. An exception thrown inside a catch block is not caught by the
        // later catch clauses, so these failures never trigger the moved-URL retry.
        HttpWebResponse httpWebResponse = (HttpWebResponse)webException.Response;
        if (httpWebResponse == null)
          throw new VppException(webException);
        string exceptionMessage = "VPP request failed: " + httpWebResponse.StatusDescription;
        string message;
        using (httpWebResponse)
          message = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
        if (!string.IsNullOrEmpty(message))
          exceptionMessage += " (" + message + ")";
        throw new VppException(exceptionMessage);
      }
      catch (VppException vppException)
      {
        // Only VppExceptions raised inside the try block, such as those from VerifyResponse, reach
        // this handler. On UrlHasMoved the cache is refetched and the command runs once more with
        // the retry turned off.
        if (vppException.VppError.ErrorCode == VppErrorCode.UrlHasMoved && allowRefetchServiceUrls)
        {
          VppServiceConfiguration.Fetch(true);
          return PerformCommand(vppCommand, serviceToken, vppParameters, false);
        }
        else
          throw vppException;
      }
      catch (Exception exception)
      {
        // Everything else is wrapped in a VppException, including JSON parse failures and the
        // content-type and status-code checks above.
        throw new VppException(exception);
      }
      finally
      {
        if (response != null)
          response.Close();
      }
    }

    private void VerifyResponse(string response)
    {
      JObject responseObject = JObject.Parse(response); 

      JToken token;
      // Throws only when status is non-zero and errorNumber is present. A zero status, or a
      // non-zero one without errorNumber, returns normally; a missing status throws.
      if ((token = responseObject["status"]) != null)
      {
        if ((int)token != 0)
        {
          if ((token = responseObject["errorNumber"]) != null)
          {
            int errorNumber = 0;
            string errorMessage = null;

            errorNumber = (int)token;
            if ((token = responseObject["errorMessage"]) != null)
              errorMessage = (string)token;

            string missingErrorMessage;
            // Codes found in the fetched configuration are cast to VppErrorCode and borrow its
            // message when the reply has none. Other codes keep their raw number and fall back to
            // "<not defined>".
            if (VppServiceConfiguration.TryGetErrorMessage(errorNumber, out missingErrorMessage))
            {
              if (string.IsNullOrEmpty(errorMessage))
                errorMessage = missingErrorMessage;
              throw new VppException(new VppError((VppErrorCode)errorNumber, errorMessage));
            }
            else
            {
              if (string.IsNullOrEmpty(errorMessage))
                errorMessage = "<not defined>";
              throw new VppException(errorNumber, errorMessage);
            }
          }
        }
      }
      else
        throw new VppException("An unknown error occured when parsing response. Missing status field");
    }

    #endregion
  }
}
