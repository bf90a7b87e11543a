using System.Threading.Tasks;
using System.Collections.Generic;
using Welronix.Remote.Google.AndroidEMM.ManagedConfigurations;
using Welronix.Remote.Google.AndroidEMM.GroupLicenses;
using Welronix.Remote.Google.AndroidEMM.Entitlements;
using Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers;
using Welronix.Remote.Google.AndroidEMM.Devices;
using Welronix.Remote.Google.AndroidEMM.Installs;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Remote.Google.AndroidEMM.Permissions;
using System;
using System.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Extras
{
    public class AndroidEMMExtras : AndroidEMMResource
    {
        internal AndroidEMMExtras(AndroidEMMSession session) : base(session)
        {

        }

        /// <summary>
        /// Retrieves a list of product details.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise ID.</param>
        /// <param name="includeConfigurations">The boolean flag whether to include managed configuration schema and data.</param>
        /// <param name="includePermissions">The boolean flag whether to include product permissions.</param>
        /// <param name="productIdList">The list of product IDs to filter</param>
        /// <param name="language">Language of the product title and descriptions. Initial is default.</param>
        public async Task<List<AndroidEMMProductDetails>> GetProductDetailsListAsync(string enterpriseId,
                                                                                     bool includeConfigurations,
                                                                                     bool includePermissions,
                                                                                     List<string> productIdList,
                                                                                     string language)
        {
            // Product IDs are normalised before any lookup or filtering, so the Contains match and
            // the single-product Get below both use the formatted form.
            if (productIdList.Count > 0)
            {
                productIdList = productIdList.ConvertAll((pid) => AndroidEMMUtil.FormatProductId(pid));
            }

            Task<ProductsList> productsListTask;
            Task<GroupLicensesList> groupLicensesTask;
            ProductsList productsList;
            GroupLicensesList groupLicensesList;
            // With exactly one ID the product and its group licence are fetched directly;
            // otherwise the whole enterprise catalogue and all group licences are listed and
            // filtered locally. An empty list means no filter and returns every product.
            if (productIdList.Count == 1)
            {
                var productTask = Session.Products.GetAsync(enterpriseId, productIdList[0], language);
                var groupLicenseTask = Session.GroupLicenses.GetAsync(enterpriseId, productIdList[0]);
                await Task.WhenAll(productTask, groupLicenseTask);
                productsList = new ProductsList(new[] { productTask.Result });
                groupLicensesList = new GroupLicensesList(new[] { groupLicenseTask.Result });
            }
            else
            {
                productsListTask = Session.Products.ListAsync(enterpriseId, null, language);
                groupLicensesTask = Session.GroupLicenses.ListAsync(enterpriseId);
                await Task.WhenAll(productsListTask, groupLicensesTask);
                productsList = productsListTask.Result;
                groupLicensesList = groupLicensesTask.Result;

                // When none of the requested IDs match a listed product, an empty list is returned
                // rather than every product. Without this check the filter would fall back to the
                // full catalogue.
                if (productIdList.Count > 0)
                {
                    var products = productsList.Products.Where(p => productIdList.Contains(p.ProductId)).ToArray();
                    if (products.Length > 0)
                    {
                        productsList = new ProductsList(products);
                    }
                    else
                    {
                        return new List<AndroidEMMProductDetails>();
                    }
                }
            }

            // Each product's details are fetched concurrently; the private overload never throws,
            // so one failing product cannot fail the batch. It yields an empty details object
            // instead.
            AndroidEMMProductDetails[] productDetailsList = await Task.WhenAll(productsList.Products.Select((p) => GetProductDetailsListAsync(enterpriseId,
                                                                                                                                                                 p,
                                                                                                                                                                 groupLicensesList,
                                                                                                                                                                 includeConfigurations,
                                                                                                                                                                 includePermissions,
                                                                                                                                                                 language)));

            // Drops the empty details objects produced by failed lookups, so a product whose
            // requests failed is silently left out of the result rather than reported.
            return productDetailsList.Where(a => !string.IsNullOrEmpty(a.Product.ProductId)).ToList();
        }

        private async Task<AndroidEMMProductDetails> GetProductDetailsListAsync(string enterpriseId,
                                                                                Product product,
                                                                                GroupLicensesList groupLicensesList,
                                                                                bool includeConfigurations,
                                                                                bool includePermissions,
                                                                                string language)
        {
            AndroidEMMProductDetails details;
            try
            {
                Task<AppRestrictionsSchema> appRestrictionsSchemaTask = null;
                Task<ProductPermissions> productPermissionsTask = null;
                List<Task> rTasks = new List<Task>();

                Task<GroupLicenseUsersList> groupLicenseUsersListTask = Session.GroupLicenseUsers.ListAsync(enterpriseId, product.ProductId);
                rTasks.Add(groupLicenseUsersListTask);

                if (includeConfigurations)
                {
                    appRestrictionsSchemaTask = Session.Products.GetAppRestrictionsSchemaAsync(enterpriseId, product.ProductId, language);
                    rTasks.Add(appRestrictionsSchemaTask);
                }

                if (includePermissions)
                {
                    productPermissionsTask = Session.Products.GetPermissionsAsync(enterpriseId, product.ProductId);
                    rTasks.Add(productPermissionsTask);
                }

                // Products with no group licence get an empty GroupLicense so the details object
                // can always be built. The licence list is shared and already loaded, so this
                // lookup needs no request.
                GroupLicense groupLicense = groupLicensesList.GroupLicenses.FirstOrDefault((gl) => gl.ProductId.Equals(product.ProductId)) ?? new GroupLicense();

                await Task.WhenAll(rTasks);

                GroupLicenseUsersList groupLicenseUsersList = groupLicenseUsersListTask.Result;
                // Optional parts that were not requested stay null tasks and become empty objects,
                // so callers never see null schema or permissions.
                AppRestrictionsSchema appRestrictionsSchema = appRestrictionsSchemaTask?.Result ?? new AppRestrictionsSchema();
                ProductPermissions productPermissions = productPermissionsTask?.Result ?? new ProductPermissions();
                details = new AndroidEMMProductDetails(product, groupLicense, groupLicenseUsersList, appRestrictionsSchema, productPermissions);
            }
            catch
            {
                details = new AndroidEMMProductDetails();
            }

            return details;
        }

        /// <summary>
        /// Retrieves permission details from ids.
        /// </summary>
        /// <param name="permissionIdList">The list of permission ids</param>
        public async Task<List<Permission>> GetPermissionsFromIdAsync(List<string> permissionIdList, string language)
        {
            // Permissions are fetched in parallel and returned in the same order as the input IDs,
            // because Task.WhenAll keeps task order. An empty input yields an empty list.
            var permissions = await Task.WhenAll(permissionIdList.Select(p => Session.Permissions.GetAsync(p, language)));
            return permissions.ToList();
        }

        /// <summary>
        /// Creates product entitlements for users and installs the product if install product flag is true.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="productId">The product id to entitle.</param>
        /// <param name="googlePlayUserIdList">The Google play user id list to entitle for.</param>
        /// <param name="installProduct">The boolean flag whether to install product to users</param>
        public async Task<AndroidEMMEntitlementsResult> CreateProductEntitlementsAsync(string enterpriseId,
                                                                                        string productId,
                                                                                        List<string> googlePlayUserIdList,
                                                                                        bool installProduct)
        {
            var groupLicenseTask = Session.GroupLicenses.GetAsync(enterpriseId, productId);
            var groupLicenseUsersListTask = Session.GroupLicenseUsers.ListAsync(enterpriseId, productId);

            await Task.WhenAll(groupLicenseTask, groupLicenseUsersListTask);

            GroupLicense groupLicense = groupLicenseTask.Result;
            GroupLicenseUsersList groupLicenseUsersList = groupLicenseUsersListTask.Result;

            // Entitlements are refused unless the product is approved and its permissions need no
            // reapproval. These early returns report an affected count of 0 and make no changes.
            if (groupLicense.Approval != ProductApprovalType.Approved)
            {
                return new AndroidEMMEntitlementsResult(EntitlementResult.NotApproved, groupLicense, 0);
            }

            if (groupLicense.Permissions == LicensePermissions.NeedsReapproval)
            {
                return new AndroidEMMEntitlementsResult(EntitlementResult.NeedsReapproval, groupLicense, 0);
            }

            // Only users who do not already hold a licence are entitled. This keeps repeat calls
            // from consuming extra seats; duplicate IDs in the input are also collapsed by Except.
            List<string> newEntitlementsUsersIdList = googlePlayUserIdList.Except(groupLicenseUsersList.Users.Select((u) => u.Id)).ToList();

            if (newEntitlementsUsersIdList.Count > 0)
            {
                // Free licences skip the seat check. Otherwise remaining seats are purchased minus
                // provisioned: with 10 purchased and 8 provisioned, entitling 3 new users returns
                // NotEnoughLicenses and the count 3, before any entitlement is created.
                if (groupLicense.Acquisition != AcquisitionKind.Free && (groupLicense.NumberPurchased - groupLicense.NumberProvisioned) < newEntitlementsUsersIdList.Count)
                {
                    return new AndroidEMMEntitlementsResult(EntitlementResult.NotEnoughLicenses, groupLicense, newEntitlementsUsersIdList.Count());
                }
                var entitlements = await CreateEntitlements(enterpriseId, productId, newEntitlementsUsersIdList, installProduct);
            }

            if (installProduct)
            {
                // Installation targets every requested user, including those already licensed, not
                // just the newly entitled ones. The call blocks the current thread until all
                // installs finish.
                Task.Run(() => InstallProductToUsersDevicesAsync(enterpriseId, productId, googlePlayUserIdList)).Wait();
            }

            AndroidEMMEntitlementsResult entitlementsResult = new AndroidEMMEntitlementsResult();

            // The licence and user list are re-read only when entitlements changed, so the
            // returned counts reflect the new seats; otherwise the first reads are reused and
            // AffectedCount keeps its default.
            if (newEntitlementsUsersIdList.Count > 0)
            {
                // Get group license and group license users list again since new entitlements are created
                groupLicenseTask = Session.GroupLicenses.GetAsync(enterpriseId, productId);
                groupLicenseUsersListTask = Session.GroupLicenseUsers.ListAsync(enterpriseId, productId);

                await Task.WhenAll(groupLicenseTask, groupLicenseUsersListTask);

                entitlementsResult.License = groupLicenseTask.Result;
                entitlementsResult.LicensedUsers = groupLicenseUsersListTask.Result;
                entitlementsResult.AffectedCount = newEntitlementsUsersIdList.Count;
            }
            else
            {
                entitlementsResult.License = groupLicense;
                entitlementsResult.LicensedUsers = groupLicenseUsersList;
            }

            return entitlementsResult;
        }

        /// <summary>
        /// Installs product to user's devices.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="productId">The product id to install.</param>
        /// <param name="googleUserIdList">The Google play user id to install for.</param>
        public async Task InstallProductToUsersDevicesAsync(string enterpriseId,
                                                            string productId,
                                                            List<string> googleUserIdList)
        {
            // One device listing plus installs runs per user, all concurrently. A failure for any
            // user faults the whole task, though the other installs may already have run.
            await Task.WhenAll(googleUserIdList.Select(uid => InstallProductToUserDevicesAsync(enterpriseId, productId, uid)));
        }


        private async Task<List<Entitlement>> CreateEntitlements(string enterpriseId,
                                                                 string productId,
                                                                 List<string> googleUserIdList,
                                                                 bool installProduct)
        {
            var entitlements = await Task.WhenAll(googleUserIdList.Select(uid => Session.Entitlements.UpdateAsync(enterpriseId, uid, productId, installProduct)));
            return entitlements.ToList();
        }

        private async Task<List<Install>> InstallProductToUserDevicesAsync(string enterpriseId,
                                                                           string productId,
                                                                           string googleUserId)
        {
            var devices = await Session.Devices.ListAsync(enterpriseId, googleUserId);

            // Users with no registered devices produce an empty install list instead of a request.
            return devices.Devices.Length > 0
                ? (await Task.WhenAll(devices.Devices.Select(d => Session.Installs.UpdateAsync(enterpriseId, googleUserId, d.AndroidId, productId)))).ToList()
                : new List<Install>();
        }

        /// <summary>
        /// Deletes product entitlements for users and uninstalls the product if uninstall product flag is true.
        /// User will not be able to use the product after deleting entitlement.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="productId">The product id to entitle.</param>
        /// <param name="googlePlayUserIdList">The Google play user id list to entitle for.</param>
        /// <param name="uninstallProduct">The boolean flag whether to unnisntall product.</param>
        public async Task<AndroidEMMEntitlementsResult> DeleteProductEntitlementsAsync(string enterpriseId,
                                                                                       string productId,
                                                                                       List<string> googlePlayUserIdList,
                                                                                       bool uninstallProduct)
        {
            AndroidEMMEntitlementsResult entitlementsResult = new AndroidEMMEntitlementsResult();
            GroupLicenseUsersList groupLicenseUsersList = await Session.GroupLicenseUsers.ListAsync(enterpriseId, productId);
            // Only users that currently hold a licence are processed, so unknown or
            // already-removed IDs neither trigger deletes nor count toward AffectedCount.
            List<string> entitlementsToDeleteUsersIdList = googlePlayUserIdList.Where((uid) => Array.Exists(groupLicenseUsersList.Users, (u) => u.Id.Equals(uid))).ToList();

            if (entitlementsToDeleteUsersIdList.Count > 0)
            {
                // Uninstalls run before the entitlements are deleted. Per-user failures here are
                // swallowed, so entitlement deletion still proceeds if uninstalling fails.
                if (uninstallProduct)
                {
                    await Task.WhenAll(entitlementsToDeleteUsersIdList.Select((uid) => UninstallProductFromUserDevicesAsync(enterpriseId, productId, uid)));
                }

                await Task.WhenAll(entitlementsToDeleteUsersIdList.Select((uid) => Session.Entitlements.DeleteAsync(enterpriseId, uid, productId)));

                // Get group license and group license users list again since the entitlements are deleted
                var groupLicenseTask = Session.GroupLicenses.GetAsync(enterpriseId, productId);
                var groupLicenseUsersListTask = Session.GroupLicenseUsers.ListAsync(enterpriseId, productId);

                await Task.WhenAll(groupLicenseTask, groupLicenseUsersListTask);

                entitlementsResult.License = groupLicenseTask.Result;
                entitlementsResult.LicensedUsers = groupLicenseUsersListTask.Result;
                entitlementsResult.AffectedCount = entitlementsToDeleteUsersIdList.Count;
            }
            else
            {
                // When nothing is deleted, the licence is still fetched so the result always
                // carries current licence data alongside the user list already read.
                entitlementsResult.License = await Session.GroupLicenses.GetAsync(enterpriseId, productId);
                entitlementsResult.LicensedUsers = groupLicenseUsersList;
            }

            return entitlementsResult;
        }

        private async Task UninstallProductFromUserDevicesAsync(string enterpriseId,
                                                                string productId,
                                                                string googleUserId)
        {
            // Errors are only written to the console and never rethrown, so a failed device
            // listing or uninstall leaves the app installed without telling the caller.
            try
            {
                var devices = await Session.Devices.ListAsync(enterpriseId, googleUserId);
                if (devices.Devices.Length > 0)
                {
                    await Task.WhenAll(devices.Devices.Select(d => Session.Installs.DeleteAsync(enterpriseId, googleUserId, d.AndroidId, productId)));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Sets the available product set for users.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="googlePlayUserIdList">The list of Google play user ids to set the available product set.</param>
        /// <param name="productSet">The product set for the users.</param>
        public async Task SetAvailableProductSetAsync(string enterpriseId,
                                                      List<string> googlePlayUserIdList,
                                                      ProductSet productSet)
        {
            // The same product set is applied to every user in parallel. A failure for one user
            // faults the returned task, but the other updates are not rolled back.
            await Task.WhenAll(googlePlayUserIdList.Select((uid) => Session.Users.SetAvailableProductSetAsync(enterpriseId, uid, productSet)));
        }

        /// <summary>
        /// Deletes the managed configuration of product for users.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="googlePlayUserIdList">The list of Google play user ids to delete the managed configuration.</param>
        /// <param name="productId">The product id to delete managed configuration.</param>
        public async Task DeleteManagedConfigurationForUsersAsync(string enterpriseId,
                                                                  List<string> googlePlayUserIdList,
                                                                  string productId)
        {
            // Deletions run concurrently per user; any single failure faults the whole operation
            // without undoing the others.
            await Task.WhenAll(googlePlayUserIdList.Select((uid) =>  Session.ManagedConfigurationsForUser.DeleteAsync(enterpriseId, uid, productId)));            
        }

        /// <summary>
        /// Updates the managed configuration of product for users. If managed configuration does not exist for user, creates managed configuration.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="googlePlayUserIdList">The list of Google play user ids to update the managed configuration.</param>
        /// <param name="productId">The product id to update managed configuration.</param>
        /// <param name="configuration">The new managed configuration for the user.</param>
        public async Task SetManagedConfigurationForUsersAsync(string enterpriseId,
                                                               List<string> googlePlayUserIdList,
                                                               string productId,
                                                               ManagedConfiguration configuration)
        {
            // The same configuration object is sent for every user, in parallel requests.
            await Task.WhenAll(googlePlayUserIdList.Select((uid) => Session.ManagedConfigurationsForUser.UpdateAsync(enterpriseId, uid, productId, configuration)));            
        }

        /// <summary>
        /// Updates the managed configuration of product for users. If managed configuration does not exist for user, creates managed configuration.
        /// </summary>
        /// <param name="enterpriseId">The Android enterprise id.</param>
        /// <param name="productId">The product id to update managed configuration.</param>
        /// <param name="expandedConfigurationList">The list of AndroidEMM expanded managed configuration.</param>
        public async Task SetManagedConfigurationForUsersAsync(string enterpriseId,
                                                               string productId,
                                                               List<AndroidEMMExpandedManagedConfiguration> expandedConfigurationList)
        {
            // Each entry carries its own user and configuration, so different users can get
            // different settings. Entries that share a user ID race, and there is no fixed order
            // between them.
            await Task.WhenAll(expandedConfigurationList.Select((ec) => Session.ManagedConfigurationsForUser.UpdateAsync(enterpriseId,
                                                                                                                         ec.IdMapping.GooglePlayUserId,
                                                                                                                         productId,
                                                                                                                         ec.Configuration)));            
        }
    }
}
