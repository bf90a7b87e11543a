using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Welronix.Common;
using Welronix.Remote.Authentication.Jwt;

namespace Welronix.Remote.Microsoft.Store {
  /// <summary>
  /// The WSB managemet session
  /// </summary>
  /// <remarks>The WSB management session in the class that makes the API calls to the WSB service.
  ///          It has a specific API for each command offered by the WSB service</remarks>
  public class WsbSession {

    /// <summary>
    /// The WSB cloud service manager
    /// </summary>
    private WsbManager wsbManager;

    /// <summary>
    /// Gets the json web token that is applied to each token protected service request
    /// </summary>
    /// <value>
    /// The json web token
    /// </value>
    public JsonWebToken Token { get; private set; }

    /// <summary>
    /// Gets or sets the maximum results for paged results
    /// </summary>
    /// <value>
    /// The maximum results
    /// </value>
    public int MaxResults { get; set; }

	/// <summary>
	/// Gets or sets the default language to be used for requesting localized products.
	/// </summary>
	/// <value>
	/// The default language.
	/// </value>
	public string DefaultLanguage { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="WsbSession"/> class.
    /// </summary>
    /// <param name="wsbManager">The WSB manager.</param>
    /// <param name="token">The token.</param>
    internal WsbSession(WsbManager wsbManager, JsonWebToken token) {
      this.wsbManager = wsbManager;
      Token = token;
      // This is the page size for every paged request this session makes.
      MaxResults = 100;    // Max number of results fetched per request if not overridden
	  // Used whenever a localized call receives a null or empty language.
	  DefaultLanguage = "en-us";  // US English is the default
    }

    /// <summary>
    /// Retrieves a list of all inventory items, both online and offilne, since the start of time
    /// </summary>
    /// <returns></returns>
    public WsbInventoryResultSet GetInventory() {
      // DateTime.MinValue means no modifiedSince filter, so this returns every item of both
      // license types.
      return (GetInventory(WsbLicenseType.Online | WsbLicenseType.Offline, DateTime.MinValue));
    }

    /// <summary>
    /// Retrieves a list of all inventory items of the licence type specified since the date specified
    /// </summary>
    /// <param name="licenseTypes">One or many types of licence to retrieve</param>
    /// <param name="modifiedSince"></param>
    /// <returns></returns>
    public WsbInventoryResultSet GetInventory(WsbLicenseType licenseTypes, DateTime modifiedSince) {
      // Fetch all result sets
      WsbInventoryResultSet inventoryResultSet = new WsbInventoryResultSet();
      do {
        // Each page is merged into the same set, and that set's ContinuationToken is passed back
        // for the next page. The loop stops once the merged set reports MoreToFollow false. A null
        // or empty token adds no continuationToken parameter.
        inventoryResultSet.Merge(GetInventory(inventoryResultSet.ContinuationToken, licenseTypes, modifiedSince, MaxResults));
      } while (inventoryResultSet.MoreToFollow);
      return (inventoryResultSet);
    }

    /// <summary>
    /// Retrieves a list of all inventory items of the licence type specified since the date specified
    /// </summary>
    /// <returns></returns>
    public async Task<WsbInventoryResultSet> GetInventoryAsync(WsbLicenseType licenseTypes, DateTime modifiedSince) {
      // Fetch all result sets
      WsbInventoryResultSet inventoryResultSet = new WsbInventoryResultSet();
      do {
        // This is the same paging loop as the synchronous version. Pages are awaited one after
        // another because each request needs the token from the previous one.
        inventoryResultSet.Merge(await GetInventoryAsync(inventoryResultSet.ContinuationToken, licenseTypes, modifiedSince, MaxResults));
      } while (inventoryResultSet.MoreToFollow);
      return (inventoryResultSet);
    }

    /// <summary>
    /// Retrieves a list of inventory items, both online and offilne, since the start of time
    /// </summary>
    /// <param name="continuationToken">If present, the continuation token will return response <= maxResults irrespective of the response limit</param>
    /// <param name="licenseTypes">The license types.</param>
    /// <param name="modifiedSince">The modified since.</param>
    /// <param name="maxResults">The maximum results.</param>
    /// <returns></returns>
    private WsbInventoryResultSet GetInventory(string continuationToken, WsbLicenseType licenseTypes, DateTime modifiedSince, int maxResults) {
      // Setup query string for other entry parameters
      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      if (!string.IsNullOrEmpty(continuationToken)) {
        queryString.Add("continuationToken", continuationToken);
      }
      // Only a date later than MinValue adds the filter. The value is converted to UTC first, so
      // the K specifier writes the offset as "Z".
      if (modifiedSince > DateTime.MinValue) {
        queryString.Add("modifiedSince", modifiedSince.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
      }
      // maxResults is always sent. It defaults to 100 from the constructor, unless MaxResults was
      // changed.
      queryString.Add("maxResults", Convert.ToString(maxResults));
      // Each flag is tested on its own. With both set, licenseTypes is added twice, once per type;
      // with neither set, it is not sent at all.
      if ((licenseTypes & WsbLicenseType.Online) > 0) {
        queryString.Add("licenseTypes", "online");
      }
      if ((licenseTypes & WsbLicenseType.Offline) > 0) {
        queryString.Add("licenseTypes", "offline");
      }

      // Perform the request to the WSB cloud service
      return (new WsbInventoryResultSet(wsbManager.PerformCommand(WsbCommand.GetInventory, Token, queryString)));
    }

    /// <summary>
    /// Retrieves a list of inventory items, both online and offilne, since the start of time
    /// </summary>
    /// <param name="continuationToken">If present, the continuation token will return response <= maxResults irrespective of the response limit</param>
    /// <param name="licenseTypes">The license types.</param>
    /// <param name="modifiedSince">The modified since.</param>
    /// <param name="maxResults">The maximum results.</param>
    /// <returns></returns>
    private async Task<WsbInventoryResultSet> GetInventoryAsync(string continuationToken, WsbLicenseType licenseTypes, DateTime modifiedSince, int maxResults) {
      // Setup query string for other entry parameters
      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      if (!string.IsNullOrEmpty(continuationToken)) {
        queryString.Add("continuationToken", continuationToken);
      }
      // The filter and format rules match the synchronous GetInventory.
      if (modifiedSince > DateTime.MinValue) {
        queryString.Add("modifiedSince", modifiedSince.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
      }
      queryString.Add("maxResults", Convert.ToString(maxResults));
      // Each flag adds its own licenseTypes entry, as in the synchronous version.
      if ((licenseTypes & WsbLicenseType.Online) > 0) {
        queryString.Add("licenseTypes", "online");
      }
      if ((licenseTypes & WsbLicenseType.Offline) > 0) {
        queryString.Add("licenseTypes", "offline");
      }

      // Perform the request to the WSB cloud service
      return new WsbInventoryResultSet(await wsbManager.PerformCommandAsync(WsbCommand.GetInventory, Token, queryString));
    }

    /// <summary>
    /// Gets the product details for the inventory entities passsed.
    /// </summary>
    /// <param name="inventoryResultSet">The WSB result set to be used to source the WSB product keys from.</param>
    /// <returns></returns>
    public List<WsbProductDetails> GetProductDetails(WsbInventoryResultSet inventoryResultSet) {
      if (inventoryResultSet == null) {
        throw new WsbException("Inventory result set must not be null");
      }
      // Fetch the product details
	  return (GetProductDetails(inventoryResultSet.InventoryEntries.Select(ie => ie.ProductKey).ToArray()));
    }

    /// <summary>
    /// Gets a list of product details for all products in the specifed list.
    /// </summary>
    /// <param name="productKeys">An list of products the product details are to be fetched for.</param>
    /// <returns></returns>
    public List<WsbProductDetails> GetProductDetails(WsbProductKey[] productKeys) {
      if (productKeys == null) {
        throw new WsbException("Product keys must be provided");
      }
      // Make a call for each product key given and collate the results
      List<WsbProductDetails> productDetails = new List<WsbProductDetails>();
      // Results keep the order of the keys. A failure on any key throws, and the details already
      // fetched are lost.
      foreach (WsbProductKey productKey in productKeys) {
        productDetails.Add(GetProductDetails(productKey));
      }
      return (productDetails);
    }

    /// <summary>
    /// Gets product details for a single given product key.
    /// </summary>
    /// <param name="productKey">The product key of the product for which the product details are to be fetched.</param>
    /// <returns></returns>
    public WsbProductDetails GetProductDetails(WsbProductKey productKey) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      return (new WsbProductDetails(wsbManager.PerformCommand(WsbCommand.GetProductDetails, Token, productKey)));
    }

    /// <summary>
    /// Gets product details for a single given product key.
    /// </summary>
    /// <param name="productKey">The product key of the product for which the product details are to be fetched.</param>
    /// <returns></returns>
    public async Task<WsbProductDetails> GetProductDetailsAsync(WsbProductKey productKey) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      return (new WsbProductDetails(await wsbManager.PerformCommandAsync(WsbCommand.GetProductDetails, Token, productKey)));
    }

    /// <summary>
    /// Gets the localized product details.
    /// </summary>
    /// <param name="inventoryResultSet">The WSB result set to be used to source the WSB product keys from.</param>
    /// <param name="language">The language.</param>
    /// <returns></returns>
    public List<WsbLocalizedProductDetails> GetLocalizedProductDetails(WsbInventoryResultSet inventoryResultSet, string language) {
      if (inventoryResultSet == null) {
        throw new WsbException("Inventory result set must not be null");
      }
      return (GetLocalizedProductDetails(inventoryResultSet.InventoryEntries.Select(ie => ie.ProductKey).ToArray(), language));
    }

    /// <summary>
    /// Gets the localized product details.
    /// </summary>
    /// <param name="productKeys">The product keys.</param>
    /// <param name="language">The language.</param>
    /// <returns></returns>
    public List<WsbLocalizedProductDetails> GetLocalizedProductDetails(WsbProductKey[] productKeys, string language) {
      if (productKeys == null) {
        throw new WsbException("Product keys must be provided");
      }
      // Make a call for each product key given and collate the results
      List<WsbLocalizedProductDetails> productDetails = new List<WsbLocalizedProductDetails>();
      // One request per key, in order. Any failure throws and discards the earlier results.
      foreach (WsbProductKey productKey in productKeys) {
        productDetails.Add(GetLocalizedProductDetails(productKey, language));
      }
      return (productDetails);
    }

    /// <summary>
    /// Gets the localized product details for a product identified by the given product key.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="language">The language.</param>
    /// <returns></returns>
    public WsbLocalizedProductDetails GetLocalizedProductDetails(WsbProductKey productKey, string language) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      } 
      // Both null and empty fall back to DefaultLanguage; any other value is sent unchanged.
      if (string.IsNullOrEmpty(language)) {
        language = DefaultLanguage;   // The default language if none is given
      }

      // Setup a resources query string, which is a mixed bag of URL query stirng and resources (well i lump them together here)
      WsbParameters rqs = new WsbParameters(WsbParametersType.Resource);
      // The language travels as a resource parameter, not as a query-string value.
      rqs.Add("language", language);

      return (new WsbLocalizedProductDetails(wsbManager.PerformCommand(WsbCommand.GetLocalizedProductDetails, Token, rqs, productKey)));
    }

    /// <summary>
    /// Gets the localized product details for a product identified by the given product key.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="language">The language.</param>
    /// <returns></returns>
    public async Task<WsbLocalizedProductDetails> GetLocalizedProductDetailsAsync(WsbProductKey productKey, string language) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      if (string.IsNullOrEmpty(language)) {
        language = DefaultLanguage;   // The default language if none is given
      }

      // Setup a resources query string, which is a mixed bag of URL query stirng and resources (well i lump them together here)
      WsbParameters rqs = new WsbParameters(WsbParametersType.Resource);
      rqs.Add("language", language);

      return (new WsbLocalizedProductDetails(await wsbManager.PerformCommandAsync(WsbCommand.GetLocalizedProductDetails, Token, rqs, productKey)));
    }

    /// <summary>
    /// Gets the seat for the product key and user principal name specified.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="userPrincipalName">Name of the user principal.</param>
    /// <returns></returns>
    public WsbSeatDetails GetSeat(WsbProductKey productKey, string userPrincipalName) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      if (string.IsNullOrEmpty(userPrincipalName)) {
        throw new WsbException("A username (UPN) must be provided");
      }

      // The cast picks the PerformCommand overload that takes parameters. Null means no extra
      // parameters; the key and the UPN identify the seat.
      return (new WsbSeatDetails(wsbManager.PerformCommand(WsbCommand.GetSeat, Token, (WsbParameters)null, productKey, userPrincipalName)));
    }

    /// <summary>
    /// Gets the seats (purchases) for the product keys in the inventory result set specified.
    /// </summary>
    /// <param name="inventoryResultSet">The WSB result set to be used to source the WSB product keys from.</param>
    /// <returns></returns>
    public WsbSeatDetailsResultSet GetSeats(WsbInventoryResultSet inventoryResultSet) {
      if (inventoryResultSet == null) {
        throw new WsbException("Inventory result set must not be null");
      }
      return(GetSeats(inventoryResultSet.InventoryEntries.Select(ie => ie.ProductKey).ToArray()));
    }

    /// <summary>
    /// Gets the seats (purchases) for the product keys specified in the array passed.
    /// </summary>
    /// <param name="productKeys">The product keys.</param>
    /// <returns></returns>
    public WsbSeatDetailsResultSet GetSeats(WsbProductKey[] productKeys) {
      if (productKeys == null) {
        throw new WsbException("Product keys must be provided");
      }

      // Iterate the product keys chewing up all the results to the last result chunk for each
      WsbSeatDetailsResultSet seatDetailsResultSet = new WsbSeatDetailsResultSet();
      // An empty key array makes no request and returns an empty result set.
      foreach (WsbProductKey productKey in productKeys) {
        do {
          // The result set and its ContinuationToken are shared across product keys. Each key is
          // paged until MoreToFollow is false, and then the next key starts from the token the
          // merged set holds at that point.
          seatDetailsResultSet.Merge(GetSeats(productKey, seatDetailsResultSet.ContinuationToken, MaxResults));
        } while (seatDetailsResultSet.MoreToFollow);
      }
      return (seatDetailsResultSet);
    }

    /// <summary>
    /// Gets the seats (purchases) for the product keys specified in the array passed.
    /// </summary>
    /// <param name="productKeys">The product keys.</param>
    /// <returns></returns>
    public async Task<WsbSeatDetailsResultSet> GetSeatsAsync(WsbProductKey[] productKeys) {
      if (productKeys == null) {
        throw new WsbException("Product keys must be provided");
      }

      // Iterate the product keys chewing up all the results to the last result chunk for each
      WsbSeatDetailsResultSet seatDetailsResultSet = new WsbSeatDetailsResultSet();
      foreach (WsbProductKey productKey in productKeys) {
        do {
          // This is the same paging across keys as GetSeats, with the requests awaited one at a
          // time.
          seatDetailsResultSet.Merge(await GetSeatsAsync(productKey, seatDetailsResultSet.ContinuationToken, MaxResults));
        } while (seatDetailsResultSet.MoreToFollow);
      }
      return (seatDetailsResultSet);
    }

    /// <summary>
    /// Gets the seats (purchases) for the product key specified.
    /// </summary>
    /// <param name="productKey"></param>
    /// <returns></returns>
    public WsbSeatDetailsResultSet GetSeats(WsbProductKey productKey) {
      // A null key is wrapped into the array as is, and only the single-key request sees it.
      return (GetSeats(new WsbProductKey[] { productKey }));
    }

    /// <summary>
    /// Gets the seats (purchases) for the product key specified.
    /// </summary>
    /// <param name="productKey"></param>
    /// <returns></returns>
    public async Task<WsbSeatDetailsResultSet> GetSeatsAsync(WsbProductKey productKey) {
      return (await GetSeatsAsync(new WsbProductKey[] { productKey }));
    }

    /// <summary>
    /// Gets the seats (purchases) for the specified product key with the given continutation token and a defined max result count accepted back.
    /// </summary>
    /// <param name="productKey"></param>
    /// <param name="continuationToken"></param>
    /// <param name="maxResults"></param>
    /// <returns></returns>
    private WsbSeatDetailsResultSet GetSeats(WsbProductKey productKey, string continuationToken, int maxResults) {
      // Setup the query string for other entry parameters
      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      if (!string.IsNullOrEmpty(continuationToken)) {
        queryString.Add("continuationToken", continuationToken);
      }
      queryString.Add("maxResults", Convert.ToString(maxResults));
      // Perform the request to the WSB cloud service
      return (new WsbSeatDetailsResultSet(wsbManager.PerformCommand(WsbCommand.GetSeats, Token, queryString, productKey)));
    }

    /// <summary>
    /// Gets the seats (purchases) for the specified product key with the given continutation token and a defined max result count accepted back.
    /// </summary>
    /// <param name="productKey"></param>
    /// <param name="continuationToken"></param>
    /// <param name="maxResults"></param>
    /// <returns></returns>
    private async Task<WsbSeatDetailsResultSet> GetSeatsAsync(WsbProductKey productKey, string continuationToken, int maxResults) {
      // Setup the query string for other entry parameters
      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      if (!string.IsNullOrEmpty(continuationToken)) {
        queryString.Add("continuationToken", continuationToken);
      }
      queryString.Add("maxResults", Convert.ToString(maxResults));
      // Perform the request to the WSB cloud service
      return (new WsbSeatDetailsResultSet(await wsbManager.PerformCommandAsync(WsbCommand.GetSeats, Token, queryString, productKey)));
    }

    /// <summary>
    /// Assigns a seat to the user principal name for the product key given.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="userPrincipalName">Name of the user principal.</param>
    /// <returns></returns>
    public WsbSeatDetails AssignSeat(WsbProductKey productKey, string userPrincipalName) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      if (string.IsNullOrEmpty(userPrincipalName)) {
        throw new WsbException("A username (UPN) must be provided");
      }

      // Perform the request to the WSB cloud service
      return (new WsbSeatDetails(wsbManager.PerformCommand(WsbCommand.AssignSeat, Token, (WsbParameters)null, productKey, userPrincipalName)));
    }

    /// <summary>
    /// Reclaims the seat assignment to the product key and user principal name specified.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="userPrincipalName">Name of the user principal.</param>
    /// <returns></returns>
    public WsbSeatDetails ReclaimSeat(WsbProductKey productKey, string userPrincipalName) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      if (string.IsNullOrEmpty(userPrincipalName)) {
        throw new WsbException("A username (UPN) must be provided");
      }

      // Perform the request to the WSB cloud service
      return (new WsbSeatDetails(wsbManager.PerformCommand(WsbCommand.ReclaimSeat, Token, (WsbParameters)null, productKey, userPrincipalName)));
    }

    /// <summary>
    /// Gets the seats assigned to user.
    /// </summary>
    /// <param name="userPrincipalName">Name of the user principal.</param>
    /// <returns></returns>
    public WsbSeatDetailsResultSet GetSeatsAssignedToUser(string userPrincipalName) {
      if (string.IsNullOrEmpty(userPrincipalName)) {
        throw new WsbException("A username (UPN) must be provided");
      }
      WsbSeatDetailsResultSet seatDetailsResultSet = new WsbSeatDetailsResultSet();
      do {
        // Paging works as in GetInventory: the token from the merged set drives each further
        // request.
        seatDetailsResultSet.Merge(GetSeatsAssignedToUser(userPrincipalName, seatDetailsResultSet.ContinuationToken, MaxResults));
      } while (seatDetailsResultSet.MoreToFollow);
      return (seatDetailsResultSet);
    }

    /// <summary>
    /// Gets one chunk of the seats assigned to the user specified.
    /// </summary>
    /// <param name="userPrincipalName">Name of the user principal.</param>
    /// <param name="continuationToken">The continuation token.</param>
    /// <param name="maxResults">The maximum results.</param>
    /// <returns></returns>
    private WsbSeatDetailsResultSet GetSeatsAssignedToUser(string userPrincipalName, string continuationToken, int maxResults) {
      // Setup query string for other entry parameters
      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      if (!string.IsNullOrEmpty(continuationToken)) {
        queryString.Add("continuationToken", continuationToken);
      }
      queryString.Add("maxResults", Convert.ToString(maxResults));
      // Perform the request to the WSB cloud service
      return (new WsbSeatDetailsResultSet(wsbManager.PerformCommand(WsbCommand.GetSeatsAssignedToUser, Token, queryString, (WsbProductKey)null, userPrincipalName)));
    }

    /// <summary>
    /// Allocates or reclaims a block of seats (product licenses) across multiple users into one coordinated operation.
    /// </summary>
    /// <param name="productKey"></param>
    /// <param name="userPrincipalNames"></param>
    /// <param name="seatAction">The type of seat action to be performed. Valid values are "assign" or "reclaim"</param>
    /// <returns></returns>
    public WsbBulkSeatOperationResultSet BulkSeatOperation(WsbProductKey productKey, string[] userPrincipalNames, WsbSeatAction seatAction) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      // An empty array is rejected here, while GetSeats accepts an empty array and returns an
      // empty set.
      if (userPrincipalNames == null || userPrincipalNames.Length == 0) {
        throw new WsbException("At least one username (UPN) must be provided");
      }

      WsbParameters queryString = new WsbParameters(WsbParametersType.QueryString);
      // The enum name is lowercased, so WsbSeatAction.Assign is sent as "assign".
      queryString.Add("seatAction", seatAction.ToString().ToLower());
      // The same "username" key is added once per UPN, so three users give three username
      // parameters.
      foreach (string userPrincipalName in userPrincipalNames) {
         queryString.Add("username", userPrincipalName);
      }
      return (new WsbBulkSeatOperationResultSet(wsbManager.PerformCommand(WsbCommand.BulkSeatOperation, Token, queryString, productKey)));
    }

    /// <summary>
    /// Gets the product packages from the inventory result set.
    /// </summary>
    /// <param name="inventoryResultSet">The WSB result set to be used to source the WSB product keys from.</param>
    /// <returns></returns>
    public List<WsbProductPackageSet> GetProductPackages(WsbInventoryResultSet inventoryResultSet) {
      // No null check is made here, so a null result set fails on the InventoryEntries access
      // before the WsbException check in the overload.
      return (GetProductPackages(inventoryResultSet.InventoryEntries.Select(ie => ie.ProductKey).ToArray()));
    }

    /// <summary>
    /// Gets the product packages for a collection of keys.
    /// </summary>
    /// <param name="productKeys">The product keys.</param>
    /// <returns></returns>
    public List<WsbProductPackageSet> GetProductPackages(WsbProductKey[] productKeys) {
      // Unlike GetProductDetails, an empty key array is rejected here.
      if (productKeys == null || productKeys.Length == 0) {
        throw new WsbException("At least one product key must be provided");
      }
      List<WsbProductPackageSet> products = new List<WsbProductPackageSet>();
      foreach (WsbProductKey productKey in productKeys) {
        products.Add(GetProductPackages(productKey));
      }
      return (products);
    }

    /// <summary>
    /// Gets the product package set from a single product key.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <returns></returns>
    public WsbProductPackageSet GetProductPackages(WsbProductKey productKey) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      return (new WsbProductPackageSet(wsbManager.PerformCommand(WsbCommand.GetProductPackages, Token, productKey)));
    }

    /// <summary>
    /// Retrieves a specific product package from the product key and package id specified.
    /// </summary>
    /// <param name="productKey"></param>
    /// <param name="packageId"></param>
    /// <returns></returns>
    public WsbProductPackageDetails GetProductPackage(WsbProductKey productKey, string packageId) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      // Only null is rejected; an empty package id is still sent.
      if (packageId == null) {
        throw new WsbException("Package id must be provided");
      }

      // Setup a resources query string, which is a mixed bag of URL query stirng and resources
      WsbParameters rqs = new WsbParameters(WsbParametersType.Resource);
      rqs.Add("packageId", packageId);

      return (new WsbProductPackageDetails(wsbManager.PerformCommand(WsbCommand.GetProductPackage, Token, rqs, productKey)));
    }

    /// <summary>
    /// Gets the offline license.
    /// </summary>
    /// <param name="productKey">The product key.</param>
    /// <param name="contentId">The content id.</param>
    /// <returns></returns>
    public WsbOfflineLicense GetOfflineLicense(WsbProductKey productKey, string contentId) {
      if (productKey == null) {
        throw new WsbException("Product key must be provided");
      }
      // Only null is rejected; an empty content id is still sent.
      if (contentId == null) {
        throw new WsbException("Content id must be provided");
      }
      // Setup a resources query string, which is a mixed bag of URL query stirng and resources
      WsbParameters rqs = new WsbParameters(WsbParametersType.Resource);
      rqs.Add("contentId", contentId);

      return (new WsbOfflineLicense(wsbManager.PerformCommand(WsbCommand.GetOfflineLicense, Token, rqs, productKey)));
    }

    /// <summary>
    /// Gets the list of published applications
    /// </summary>
    /// <returns></returns>
    public List<WsbApplication> GetApplications() {
		return (GetApplications(DefaultLanguage));
    }

    /// <summary>
    /// Gets the list of WSB application objects in the language specified.
    /// </summary>
    /// <param name="language">The details language.</param>
    /// <returns></returns>
	/// <remarks>The restriction in this method is that the language returned will always be the first one returned
	///          from the WSB service irrespective of the specfifed language.</remarks>
    public List<WsbApplication> GetApplications(string language) {
      // Iterate the inventory (online and offline) to fetch the products purchased / subscribed to and wrap up
      // as a local WSB application object
      List<WsbApplication> applications = new List<WsbApplication>();
      foreach (WsbInventoryEntryDetails iet in GetInventory(WsbLicenseType.Online | WsbLicenseType.Offline, DateTime.MinValue).InventoryEntries) {
        try {
			// One inventory pass, then three further requests per entry. Any failure for one entry
			// is swallowed, so that product is left out of the list rather than aborting the whole
			// list.
			applications.Add(new WsbApplication(iet, GetProductDetails(iet.ProductKey), GetLocalizedProductDetails(iet.ProductKey, language), GetSeats(iet.ProductKey).Seats));
        } catch { }
      }
      return (applications);
    }

    /// <summary>
    /// Gets the list of WSB application objects that have changed in the language specified in the collection returned.
    /// </summary>
    /// <param name="language">The details language.</param>
    /// <param name="modifiedSince">Find WSB application objects instersted or modified since this date.</param>
    /// <returns></returns>
	/// <remarks>The restriction in this method is that the language returned will always be the first one returned
	///          from the WSB service irrespective of the specfifed language.</remarks>
    public async Task<List<WsbApplication>> GetApplicationsAsync(string language, DateTime modifiedSince) {
      // Wait until all the tasks complete, returning only the applications that carry a product id
      WsbInventoryResultSet inventory = await GetInventoryAsync(WsbLicenseType.Online | WsbLicenseType.Offline, modifiedSince);
      // Every inventory entry is fetched concurrently. GetApplicationAsync never throws and
      // returns an empty WsbApplication on failure, so WhenAll completes even when some products
      // fail.
      WsbApplication[] tasks = await Task.WhenAll(inventory.InventoryEntries.Select(ied => GetApplicationAsync(ied, language)));
      // Applications without a product id are dropped. The placeholders built in the catch of
      // GetApplicationAsync pass through this filter.
      return (tasks.Where(a => !string.IsNullOrEmpty(a.ProductKey.ProductId)).ToList());
    }

    /// <summary>
    /// Gets the WSB application.
    /// </summary>
    /// <param name="inventoryEntryDetails">Inventory entry detials.</param>
    /// <param name="language">Localized product details language.</param>
    /// <returns></returns>
	/// <remarks>The restriction in this method is that the language returned will always be the first one returned
	///          from the WSB service irrespective of the specfifed language.</remarks>
    private async Task<WsbApplication> GetApplicationAsync(WsbInventoryEntryDetails inventoryEntryDetails, string language) {
      WsbApplication application = null;
      try {
        // The three calls are started before any await, so they run together. WhenAll then throws
        // if any one of them failed.
        var product = GetProductDetailsAsync(inventoryEntryDetails.ProductKey);
        var localized = GetLocalizedProductDetailsAsync(inventoryEntryDetails.ProductKey, language);
        var seats = GetSeatsAsync(inventoryEntryDetails.ProductKey);
        await Task.WhenAll(product, localized, seats);
        application = new WsbApplication(inventoryEntryDetails, product.Result, localized.Result, seats.Result.Seats);
      } catch {
        // A placeholder is returned instead of rethrowing, so one failed product does not fault
        // the caller's Task.WhenAll.
        application = new WsbApplication();
      }
      return (application);
    }
  }
}
