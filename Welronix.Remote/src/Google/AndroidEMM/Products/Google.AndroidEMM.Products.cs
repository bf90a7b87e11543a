using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    /// <summary> Gives access to approval, info and permissions of enterpraise products using the Android EMM service.</summary>
    public class AndroidEMMProducts : AndroidEMMResource
    {
        internal AndroidEMMProducts(AndroidEMMSession session)
            : base(session)
        {
        }

        /// <summary>Retrieves details of an application from a public Google Play.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <returns>The requested product.</returns>
        public Product Get(string enterpriseId, string productId)
        {
            // Passing a null language means no language parameter is sent.
            return Get(enterpriseId, productId, null);
        }

        /// <summary>Retrieves details of an application from a public Google Play</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="language">The desired language for product data, e.g. “en_US”.</param>
        /// <returns>The requested product.</returns>
        public Product Get(string enterpriseId, string productId, string language)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}"
            };

            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            string response = request.GetResponse();

            Product products = new Product(response);

            return products;
        }

        /// <summary>Retrieves details of an application from a public Google Play.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="language">The desired language for product data, e.g. “en_US”.</param>
        /// <returns>The requested product.</returns>
        public async Task<Product> GetAsync(string enterpriseId, string productId, string language)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}"
            };

            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            string response = await request.GetResponseAsync();

            Product products = new Product(response);

            return products;
        }

        /// <summary>Retrieves the permissions required by a product.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <returns>The requested products permissions.</returns>
        public ProductPermissions GetPermissions(string enterpriseId, string productId)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/permissions"
            };
            string response = request.GetResponse();

            ProductPermissions productPermissions = new ProductPermissions(response);

            return productPermissions;
        }

        /// <summary>Retrieves the permissions required by a product.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <returns>The requested products permissions.</returns>
        public async Task<ProductPermissions> GetPermissionsAsync(string enterpriseId, string productId)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/permissions"
            };
            string response = await request.GetResponseAsync();

            ProductPermissions productPermissions = new ProductPermissions(response);

            return productPermissions;
        }

        /// <summary>Generate an approval url to be used with Approve method to approve new applications added to a product set.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <returns>URL that displays a product's permission.</returns>
        public ApprovalUrlInfo GenerateApprovalUrl(string enterpriseId, string productId)
        {
            return GenerateApprovalUrl(enterpriseId, productId, null);
        }

        /// <summary>Generate an approval url to be used with Approve method to approve new applications added to a product set.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="language">The desired language for the permission dialog.</param>
        /// <returns>URL that displays a product's permission.</returns>
        public ApprovalUrlInfo GenerateApprovalUrl(string enterpriseId, string productId, string language)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/generateApprovalUrl"
            };
            if (!string.IsNullOrEmpty(language))
            {
                // This endpoint takes the language as "languageCode", unlike the "language"
                // parameter used by the other endpoints.
                request.QueryParameters.Add("languageCode", language);
            }

            string response = request.GetResponse();

            ApprovalUrlInfo approvalUrlInfo = null;
            // An empty response yields null, not an exception.
            if (!string.IsNullOrEmpty(response))
            {
                try
                {
                    JObject jsonObject = JObject.Parse(response);
                    // A response without "url" also returns null; Approve still proceeds in that
                    // case with a body holding only approvedPermissions.
                    if (jsonObject["url"] is JToken url)
                    {
                        approvalUrlInfo = ApprovalUrlInfo.Create((string)url);
                    }
                }
                catch (Exception e)
                {
                    throw new AndroidEMMException(e);
                }
            }
            return approvalUrlInfo;
        }

        /// <summary>Approves the specified products (and the relevant app permissions, if any). To approve organization private products, use Products.ApproveOrganization() instead.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="approvedPermissions">The set of product permissions to approve. This replaces any previously approved product permissions.</param>
        public void Approve(string enterpriseId, string productId, ApprovedPermissions approvedPermissions)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            // This makes two requests: one to generate the approval URL, then the approval itself;
            // a failure in the first means no approval is sent.
            Approve(enterpriseId, productId, GenerateApprovalUrl(enterpriseId, productId), approvedPermissions);
        }

        /// <summary>Approves the specified products (and the relevant app permissions, if any). 
        /// To approve organization private products, use Products.ApproveOrganization() instead.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="approvalUrlInfo">The approval url generated and possibly custmized with <see cref="GenerateApprovalUrl(string, string, string)"/> method.</param>
        /// <param name="approvedPermissions">The set of product permissions to approve. This replaces any previously approved product permissions.</param>
        public void Approve(string enterpriseId, string productId, ApprovalUrlInfo approvalUrlInfo, ApprovedPermissions approvedPermissions)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            JObject jsonObject;
            // A null approvalUrlInfo is allowed; the body then carries only approvedPermissions.
            if (approvalUrlInfo != null)
            {
                jsonObject = approvalUrlInfo.ToJsonObject();
            }
            else
            {
                jsonObject = new JObject();
            }

            /* add mandatory field and render */
            string approvedPermissionsAsString;
            switch (approvedPermissions)
            {
                case ApprovedPermissions.AllPermissions:
                    approvedPermissionsAsString = "allPermissions";
                    break;
                default:
                    // Every value other than AllPermissions is sent as "currentPermissionsOnly".
                    approvedPermissionsAsString = "currentPermissionsOnly";
                    break;
            }
            // If approvalUrlInfo's JSON already holds "approvedPermissions", JObject.Add throws
            // because the key is duplicated.
            jsonObject.Add("approvedPermissions", approvedPermissionsAsString);

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/approve",
                Body = jsonObject.ToString(Newtonsoft.Json.Formatting.None)
            };

            string response = request.GetResponse();
        }

        /// <summary>Unapproves the specified products (and the relevant app permissions, if any).</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        public void Unapprove(string enterpriseId, string productId)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/unapprove"
            };

            string response = request.GetResponse();
        }

        /// <summary>Find approved products that match a query, or all approved products if there is no query.
        /// The method handles the page token internally and merges the results of all pages.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="query"> The search query as typed in the Google Play store search box. 
        /// If omitted, all approved products will be returned (using the pagination parameters), including apps that are not available in the store (e.g. unpublished apps).</param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Result of the search - a list of products that match the query.</returns>
        public ProductsList List(string enterpriseId, string query = null, string language = null)
        {
            var resultSet = new ProductsList();
            // The first request is made with the new list's page token, which the private overload
            // treats as a first-page request when it is empty; the loop continues while Merge
            // leaves MoreToFollow set.
            do
            {
                resultSet.Merge(List(resultSet.PageToken, enterpriseId, query, language));
            } while (resultSet.MoreToFollow);
            return resultSet;
        }

        /// <summary>Find approved products that match a query, or all approved products if there is no query.
        /// Retrieves a single page of results.</summary>
        /// <param name="pageToken">The token of the page to retrieve; empty for the first page.</param>
        /// <param name="enterpriseId">The id of the enterprise.</param>
        /// <param name="query"> The search query as typed in the Google Play store search box. 
        /// If omitted, all approved products will be returned (using the pagination parameters), including apps that are not available in the store (e.g. unpublished apps).</param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Result of the search - a list of products that match the query.</returns>
        private ProductsList List(string pageToken, string enterpriseId, string query = null, string language = null)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = "products"
            };

            // Only approved products are listed; this parameter is always sent, whether or not
            // there is a query.
            request.QueryParameters.Add("approved", "true");

            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            if (!string.IsNullOrEmpty(query))
            {
                request.QueryParameters.Add("query", query);
            }

            // The token is sent only for pages after the first.
            if (!string.IsNullOrEmpty(pageToken))
            {
                request.QueryParameters.Add("token", pageToken);
            }

            string response = request.GetResponse();

            ProductsList productsList = new ProductsList(response);

            return productsList;
        }

        /// <summary>Find approved products that match a query, or all approved products if there is no query.</summary>
        /// <remarks>The method handles the page token internally and merges the results of all pages.</remarks>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="query"> The search query as typed in the Google Play store search box. 
        /// If omitted, all approved products will be returned (using the pagination parameters), including apps that are not available in the store (e.g. unpublished apps).</param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Result of the search - a list of products that match the query.</returns>
        public async Task<ProductsList> ListAsync(string enterpriseId, string query = null, string language = null)
        {
            var resultSet = new ProductsList();
            do
            {
                // Pages are fetched one after another, because each request needs the token
                // returned by the previous one.
                resultSet.Merge(await ListAsync(resultSet.PageToken, enterpriseId, query, language));
            } while (resultSet.MoreToFollow);
            return resultSet;
        }

        /// <summary>Find approved products that match a query, or all approved products if there is no query.
        /// Retrieves a single page of results.</summary>
        /// <param name="pageToken">The token of the page to retrieve; empty for the first page.</param>
        /// <param name="enterpriseId">The id of the enterprise.</param>
        /// <param name="query"> The search query as typed in the Google Play store search box. 
        /// If omitted, all approved products will be returned (using the pagination parameters), including apps that are not available in the store (e.g. unpublished apps).</param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Result of the search - a list of products that match the query.</returns>
        private async Task<ProductsList> ListAsync(string pageToken, string enterpriseId, string query = null, string language = null)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = "products"
            };

            request.QueryParameters.Add("approved", "true");

            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            if (!string.IsNullOrEmpty(query))
            {
                request.QueryParameters.Add("query", query);
            }

            if (!string.IsNullOrEmpty(pageToken))
            {
                request.QueryParameters.Add("token", pageToken);
            }

            string response = await request.GetResponseAsync();

            ProductsList productsList = new ProductsList(response);
            return productsList;
        }

        /// <summary>Retrieves the schema that defines the configurable properties for this product. All products have a schema,
        /// but this schema may be empty if no managed configurations have been defined.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Managed configurations schema for a product.</returns>
        public AppRestrictionsSchema GetAppRestrictionsSchema(string enterpriseId, string productId, string language = null)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/appRestrictionsSchema"
            };
            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            string response = request.GetResponse();

            AppRestrictionsSchema appRestrictionsSchema = new AppRestrictionsSchema(response);

            return appRestrictionsSchema;
        }

        /// <summary>Retrieves the schema that defines the configurable properties for this product. All products have a schema,
        /// but this schema may be empty if no managed configurations have been defined.</summary>
        /// <param name="enterpriseId"> The id of the enterprise.</param>
        /// <param name="productId"> The product ID of the Android/Google Play app to retrieve product, in any of the following formats:
        /// \li e.g. app:com.google.android.gm,
        /// \li e.g. app:com.google.android.gm:3-avc-phone,
        /// \li e.g. com.google.android.gm,
        /// </param>
        /// <param name="language">le desired language for product data, e.g. “en_US”.</param>
        /// <returns>Managed configurations schema for a product.</returns>
        public async Task<AppRestrictionsSchema> GetAppRestrictionsSchemaAsync(string enterpriseId, string productId, string language = null)
        {
            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentException("A product id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"products/{AndroidEMMUtil.FormatProductId(productId)}/appRestrictionsSchema"
            };
            if (!string.IsNullOrEmpty(language))
            {
                request.QueryParameters.Add("language", language);
            }

            string response = await request.GetResponseAsync();

            AppRestrictionsSchema appRestrictionsSchema = new AppRestrictionsSchema(response);

            return appRestrictionsSchema;
        }
    }
}
