using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Welronix.Remote.Apple.Vpp
{
    /// <remarks>Purporse-made class to handle configuration information for the VPP service. It's possible to retrieve (and cache) information about the VPP service urls and their
    ///  associated error messages.</remarks>
    internal class VppServiceConfiguration
    {
        #region Variables  
        /// <summary>
        /// All the static state below is guarded by rwLock. It is filled only by parseResponse and
        /// read after a lazy Fetch.
        /// </summary>
        private static int maxBatchDisassociateLicenseCount;
        private static int maxBatchAssociateLicenseCount;
        private static Dictionary<string, string> vppServices;
        private static Dictionary<int, string> vppErrorCodes;
        private static ReaderWriterLockSlim rwLock;
        private static string serviceConfigurationUrl = "https://vpp.itunes.apple.com/WebObjects/MZFinance.woa/wa/VPPServiceConfigSrv";
        #endregion

        /// <summary>
        /// Where the configuration is fetched from. Another URL drops the cached configuration, so
        /// the next use fetches it from there.
        /// </summary>
        public static string ServiceConfigurationUrl
        {
            get { return serviceConfigurationUrl; }
            set
            {
                try
                {
                    rwLock.EnterWriteLock();
                    serviceConfigurationUrl = value;
                    LastFetched = DateTime.MinValue;
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        #region Properties

        /// <summary>
        /// DateTime.MinValue means the configuration has never been fetched. HasFetched depends on
        /// this sentinel.
        /// </summary>
        public static DateTime LastFetched { get; private set; }

        /// <summary>
        /// Defines the service url to use when querying for users
        /// </summary>
    public static string UsersServiceUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.Users), true);
      }
    }

    public static string UserServiceUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.User), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when querying for licenses (returns the contents of a user's library)
    /// </summary>
    public static string LicensesUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.Licenses), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when editing a user
    /// </summary>
    public static string EditUserUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.EditUser), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when retiring a user
    /// </summary>
    public static string RetireUserUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.RetireUser), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when disassociating a license from a client
    /// </summary>
    public static string DisassociateLicenseUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.DisassociateLicense), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when associating a license with a client
    /// </summary>
    public static string AssociateLicenseUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.AssociateLicense), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when registering a new user
    /// </summary>
    public static string RegisterUserURL
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.RegisterUser), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when fetching client configuration information
    /// </summary>
    public static string ClientConfigurationUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.ClientConfiguration), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when retrieving information about a specific VPP asset
    /// </summary>
    public static string AssetsUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.Assets), true);
      }
    }

    /// <summary>
    /// Defines the service url to use when managing licenses
    /// </summary>
    public static string ManageLicensesUrl
    {
      get
      {
        return GetServiceUrl(VppServiceConfiguration.ServiceTagFromCommand(VppCommand.ManageLicenses), true);
      }
    }

    /// <summary>
    /// Defines the url to the Apple VPP web page
    /// </summary>
    public static string WebsiteUrl
    {
      get
      {
        return GetServiceUrl("vppWebsiteUrl", true);
      }
    }

    /// <summary>
    /// Defines the url to use when sending out invitations
    /// </summary>
    public static string InvitationEmailUrl
    {
      get
      {
        return GetServiceUrl("invitationEmailUrl", true);
      }
    }

    /// <summary>
    /// Defines the service url to use when looking up content metadata
    /// </summary>
    public static string ContentMetadataLookupUrl
    {
      get
      {
        // Unlike the other URLs, a missing content lookup URL returns null instead of throwing.
        return GetServiceUrl("contentMetadataLookupUrl", false);
      }
    }

    /// <summary>
    /// Defines the maximum number of licenses allowed when disassociating multiple licenses
    /// </summary>
    public static int MaxBatchDisassociateLicenseCount
    {
      get
      {
        // These limits stay 0 until a fetch has parsed them, or if the service never reports them.
        if (!HasFetched)
          Fetch();
        try
        {
          rwLock.EnterReadLock();
          return maxBatchDisassociateLicenseCount;
        }
        finally
        {
          rwLock.ExitReadLock();
        }
      }
    }

    /// <summary>
    /// Defines the maximum number of licenses allowed when associating multiple licenses
    /// </summary>
    public static int MaxBatchAssociateLicenseCount
    {
      get
      {
        if (!HasFetched)
          Fetch();
        try
        {
          rwLock.EnterReadLock();
          return maxBatchAssociateLicenseCount;
        }
        finally
        {
          rwLock.ExitReadLock();
        }
      }
    }

    #endregion

    #region Constructors and destructors

    private VppServiceConfiguration() { }

    static VppServiceConfiguration()
    {
      LastFetched = DateTime.MinValue;
      vppServices = new Dictionary<string, string>();
      vppErrorCodes = new Dictionary<int, string>();
      rwLock = new ReaderWriterLockSlim();
    }

    #endregion

    #region Methods

    /// <summary>Queries the VPP service config url to fetch the current list of provided VPP services.</summary>
    public static void Fetch()
    {
      Fetch(false);
    }

    /// <summary>Queries the VPP service config url to fetch the current list of provided VPP services.</summary>
    public static void Fetch(bool forceRefetch)
    {
      // Without forceRefetch, only the first call goes to the network. Two threads starting at
      // once can both fetch, and the later parse wins.
      if (!HasFetched || forceRefetch)
      {
        HttpWebResponse response = null;
        try
        {
          HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceConfigurationUrl);
          request.Method = "GET";
          // A fixed User-Agent is used here, separate from VppManager.UserAgent.
          request.UserAgent = "welronix_vpp";
          request.ContentType = "application/json;charset=UTF8";
          request.KeepAlive = true;

          response = (HttpWebResponse)request.GetResponse();
          if (response.StatusCode == HttpStatusCode.OK)
          {
            string content = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            if (response.ContentType.StartsWith("application/json"))
              parseResponse(content);
            else
              throw new Exception("Expected content type 'application/json' but got '" + response.ContentType + "'");
          }
          else
            throw new Exception("VPP Service configuration request failed - " + response.StatusCode + ": " + response.StatusDescription);
        }
        catch (WebException webException)
        {
          HttpWebResponse httpWebResponse = (HttpWebResponse)webException.Response;
          if (httpWebResponse == null)
            throw new VppException(webException);
          string exceptionMessage = "VPP Service configuration request failed: " + httpWebResponse.StatusDescription;
          string message;
          using (httpWebResponse)
            message = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
          if (!string.IsNullOrEmpty(message))
            exceptionMessage += " (" + message + ")";
          throw new VppException(exceptionMessage);          
        }
        catch (Exception ex)
        {
          throw new VppException(ex);
        }
        finally
        {
          if (response != null)
            response.Close();
        }
      }
    }

    public static bool HasFetched
    {
      get
      {
        try
        {
          rwLock.EnterReadLock();
          // This read is done under the lock because parseResponse sets LastFetched while holding
          // the write lock.
          return LastFetched != DateTime.MinValue;
        }
        finally
        {
          rwLock.ExitReadLock();
        }
      }
    }

    /// <summary>Converts remote commands against the VPP Web Service to service names (or tags) defined in the common service tag namespace.</summary>
    /// <param name="vppCommand">The remote command to convert</param>
    /// <returns>The matching service name.</returns>
    public static string ServiceTagFromCommand(VppCommand vppCommand)
    {
      switch (vppCommand)
      {
        case VppCommand.User:
          return "getUserSrvUrl";
        case VppCommand.Users:
          return "getUsersSrvUrl";
        case VppCommand.RegisterUser:
          return "registerUserSrvUrl";
        case VppCommand.EditUser:
          return "editUserSrvUrl";
        case VppCommand.RetireUser:
          return "retireUserSrvUrl";
        case VppCommand.Licenses:
          return "getLicensesSrvUrl";
        case VppCommand.ManageLicenses:
          return "manageVPPLicensesByAdamIdSrvUrl";
        case VppCommand.AssociateLicense:
          return "associateLicenseSrvUrl";
        case VppCommand.DisassociateLicense:
          return "disassociateLicenseSrvUrl";
        case VppCommand.ClientConfiguration:
          return "clientConfigSrvUrl";
        case VppCommand.Assets:
          return "getVPPAssetsSrvUrl";
        default:
          throw new VppException(string.Format("Could not convert VPP command '{0}' to a VPP service tag", vppCommand.ToString()));
      }
    }

    public static bool TryGetServiceUrl(string serviceTag, out string serviceUrl)
    {
      // Null stands for "not found" because the non-throwing lookup returns null when the tag is
      // missing.
      return (serviceUrl = GetServiceUrl(serviceTag, false)) != null;
    }

    public static bool TryGetErrorMessage(int errorCode, out string errorMessage)
    {
      // No fetch is done here. Before the first fetch every lookup fails, so VerifyResponse falls
      // back to the raw number.
      try
      {
        rwLock.EnterReadLock();
        return vppErrorCodes.TryGetValue(errorCode, out errorMessage); 
      }
      finally
      {
        rwLock.ExitReadLock();
      }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Returns the corresponding service url for a specific service tag. If no matching service tag is found, and exception is throw if the throwExceptionIfNotFound flag is set true
    /// </summary>
    /// <param name="serviceTag">The service name to get the url for</param>
    /// <param name="throwExceptionIfNotFound">Whether or not to throw an exception if service was not specified in cached list</param>
    /// <returns>The service url string</returns>
    private static string GetServiceUrl(string serviceTag, bool throwExceptionIfNotFound)
    {
      try
      {
        // The fetch has to run before the read lock is taken. Fetch takes the write lock, and
        // ReaderWriterLockSlim does not allow taking a write lock while holding a read lock.
        if (!HasFetched)
          Fetch();
        rwLock.EnterReadLock();
        string serviceUrl = null;
        if (!vppServices.TryGetValue(serviceTag, out serviceUrl))
          if (throwExceptionIfNotFound)
            throw new VppException(string.Format("'{0}' was not reported by VPP web service 'VPPServiceConfigSrv'", serviceTag));

        return serviceUrl;
      }
      finally
      {
        // IsReadLockHeld is checked because an exception from Fetch happens before the lock is
        // entered.
        if (rwLock.IsReadLockHeld)
          rwLock.ExitReadLock();
      }
    }

    private static void parseResponse(string response)
    {
      // The JSON is parsed before the lock is taken, so malformed JSON leaves the old cache
      // untouched.
      JObject waR = JObject.Parse(response);
      try
      {
        rwLock.EnterWriteLock();
        // Clearing first means a failure part-way through (non-zero status, duplicate key) leaves
        // the cache partly filled, with LastFetched reset so the next lookup fetches again.
        LastFetched = DateTime.MinValue;
        vppServices.Clear();
        vppErrorCodes.Clear();

        foreach (JProperty prop in waR.Children())
        {
          switch (prop.Name)
          {
            case "status":
              if ((int)prop != 0)
                throw new VppException("An error occured while fetching VPP Service Configuration");
              continue;
            case "errorCodes":
              foreach (JToken item in (JArray)prop.Value)
                vppErrorCodes.Add((int)item["errorNumber"], (string)item["errorMessage"]);
              continue;
            case "maxBatchDisassociateLicenseCount":
              maxBatchDisassociateLicenseCount = (int)prop;
              continue;
            case "maxBatchAssociateLicenseCount":
              maxBatchAssociateLicenseCount = (int)prop;
              continue;
            default:
              // Every unrecognized property is taken as a service URL. A duplicate name makes Add
              // throw.
              vppServices.Add(prop.Name, (string)prop.Value);
              continue;
          }
        }
        // LastFetched is set only after a complete parse, so HasFetched stays false after a failed
        // one.
        LastFetched = DateTime.Now;
      }
      finally
      {
        rwLock.ExitWriteLock();
      }
    }

    #endregion
  }
}
