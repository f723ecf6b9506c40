/*
 * Finds the Azure Data Lake Analytics accounts the signed-in user can reach and keeps them in a
 * process-wide cache sorted by name. A full listing uses any cached token to list tenants. It then
 * lists each tenant's subscriptions and each subscription's accounts in parallel, retrying each
 * call, and tags every account with its tenant, subscription and resource group. Lookups by name
 * read the cache and re-list once when the name is missing, and UpdateAccountInformation relies on
 * this to fill in missing identity fields. Every client call needs a token already placed in
 * Authentication's cache for that tenant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Azure.Management.DataLake.Analytics;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Azure.Management.ResourceManager;
using System.Net.Http;
using Microsoft.Rest;
using LocalRunCommonForDotNetCore;

namespace DataLakeConsoleAppDotNet
{
    /// <summary>
    /// Ties an analytics account to the tenant and subscription it was listed under and to the
    /// resource group parsed from its resource id; the resource group is null when the id cannot be
    /// parsed.
    /// </summary>
    public class AccountExtension
    {
        public string tenant;
        public string subscription;
        public string resourceGroupName;
        public Microsoft.Azure.Management.DataLake.Analytics.Models.DataLakeAnalyticsAccount account;

        public AccountExtension(
            string tenant, 
            string subscription, 
            string resourceGroupName, 
            Microsoft.Azure.Management.DataLake.Analytics.Models.DataLakeAnalyticsAccount account)
        {
            this.tenant = tenant;
            this.subscription = subscription;
            this.resourceGroupName = resourceGroupName;
            this.account = account;
        }
    }

    public class Accounts
    {
        #region Get client.

        /// <summary>
        /// Builds a Resource Manager subscription client with no extra handlers and the shared user
        /// agent; the caller disposes it.
        /// </summary>
        static Microsoft.Azure.Management.ResourceManager.SubscriptionClient GetSubscriptionClient(ServiceClientCredentials credentials, Uri baseUri)
        {
            var subscriptionClient = new Microsoft.Azure.Management.ResourceManager.SubscriptionClient(
                baseUri, 
                credentials, 
                new DelegatingHandler[]
                {
                });
            subscriptionClient.SetUserAgent(Utils.UserAgentPrefix);
            return subscriptionClient;
        }

        /// <summary>
        /// Takes the tenant's token from Authentication's cache, so it throws when that tenant has
        /// no token, and binds the client to one subscription; callers wrap it in using.
        /// </summary>
        internal static DataLakeAnalyticsAccountManagementClient GetAnalyticsClient(string tenantId, string subscriptionId, Uri baseUri)
        {
            var credential = Authentication.GetCredentials(tenantId);

            var creds = new TokenCredentials(credential);
            var client = new DataLakeAnalyticsAccountManagementClient(
                baseUri, creds, "",
                new DelegatingHandler[]
                {
                })
            {
                SubscriptionId = subscriptionId
            };
            client.SetUserAgent(Utils.UserAgentPrefix);
            return client;
        }

        #endregion
        #region Account info update.

        /// <summary>
        /// Assigns a new empty list, so an enumerable already returned from GetAccountList keeps
        /// the previous contents.
        /// </summary>
        public static void ResetCache()
        {
            lock (_accountCacheLock)
            {
                _accountsCache = new List<AccountExtension>();
            }
        }

        public static void UpdateAccountInformation(AccountInformation account)
        {
            // A lookup by name happens when any one field is missing, and all three fields are
            // then overwritten from the found account; when all three are set, nothing is checked
            // against Azure.
            if (account.tenantId == null || account.subscriptionId == null || account.resourceGroupName == null)
            {
                // This may list every tenant and subscription, and can do so twice if the name is
                // not in the cache.
                var t = GetAccountByName(account.accountName, account.workingFolder);
                if (t == null)
                {
                    throw new InvalidDataException(string.Format("Cannot find account: {0}", account.accountName));
                }

                account.tenantId = t.tenant;
                account.subscriptionId = t.subscription;
                account.resourceGroupName = t.resourceGroupName;
            }
        }

        public static DataLakeAnalyticsAccount GetAccount(string tenantId, string subscriptionId, string resourceGroupName, string accountName, string workingFolder)
        {
            var credential = Authentication.GetCredentials(tenantId);
            // A new client is made for each call and disposed after the single Get.
            using (var client = GetAnalyticsClient(tenantId, subscriptionId, new Uri(Constants.managementUri)))
            {
                return client.Account.Get(resourceGroupName, accountName);
            }
        }
        #endregion
        #region Cache

        /// <summary>
        /// Guards swaps of _accountsCache; the list is only ever replaced, never changed in place.
        /// </summary>
        static object _accountCacheLock = new object();
        static List<AccountExtension> _accountsCache = new List<AccountExtension>();

        public static AccountExtension GetAccountByName(string accountName, string workingFolder)
        {
            return GetAccountByName(accountName, workingFolder, false);
        }

        /// <summary>
        /// Matching uses the current culture and ignores case, and the first hit in the sorted list
        /// wins, so when two subscriptions hold accounts with the same name either may be returned.
        /// </summary>
        public static AccountExtension GetAccountByName(string accountName, string workingFolder, bool forceSync)
        {
            var availableAccounts = GetAccountList(forceSync, workingFolder);
            if (availableAccounts == null)
            {
                return null;
            }
            foreach (var acct in availableAccounts)
            {
                if (acct.account.Name.Equals(accountName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return acct;
                }
            }

            // A miss against cached data re-lists everything once; the recursive call passes
            // forceSync true, so it stops there.
            if (!forceSync)
            {
                return GetAccountByName(accountName, workingFolder, true);
            }

            return null;
        }

        public static IEnumerable<AccountExtension> GetAccountList(bool forceSync, string workingFolder)
        {
            // The unlocked test skips the lock on the common path, and the locked test keeps two
            // threads from both re-listing. An empty cache counts as not loaded, so a user with no
            // accounts, or no token, re-lists on every call.
            if (!_accountsCache.Any() || forceSync)
            {
                lock (_accountCacheLock)
                {
                    if (!_accountsCache.Any() || forceSync)
                    {
                        _accountsCache = DoListAllAccounts(workingFolder);
                    }
                }
            }
            return _accountsCache;
        }

        /// <summary>
        /// Never waits for a listing: with an empty cache it starts one in the background, sets
        /// isLoading to true and returns an empty list; a later call gets the filled cache.
        /// </summary>
        public static IEnumerable<AccountExtension> GetAccountListFromExplorer(string workingFolder, out bool isLoading)
        {
            isLoading = false;
            if (!_accountsCache.Any())
            {
                lock (_accountCacheLock)
                {
                    if (!_accountsCache.Any())
                    {
                        // The background task assigns the cache after the lock has been released.
                        Task.Run(() => { _accountsCache = DoListAllAccounts(workingFolder); });
                        isLoading = true;
                        return new List<AccountExtension>();
                    }
                }
            }
            return _accountsCache;
        }
        #endregion

        public static List<AccountExtension> DoListAccountsFromSub(string workingFolder, string tenantId, string subscriptionId)
        {
            List<AccountExtension> result = new List<AccountExtension>();
            List<DataLakeAnalyticsAccount> accountList = null;
            // retryMax is an inclusive bound, so a value of 3 gives up to four attempts. Each
            // attempt rebuilds the client and the page list from scratch, and accounts are added
            // only after every page has been read.
            for (int i = 0; i <= Constants.retryMax; i++)
            {
                try
                {
                    using (var analyticsClient = GetAnalyticsClient(tenantId, subscriptionId, new Uri(Constants.managementUri)))
                    {
                        var page = analyticsClient.Account.List(null, null);
                        accountList = new List<DataLakeAnalyticsAccount>(page);
                        while (!string.IsNullOrEmpty(page.NextPageLink))
                        {
                            page = analyticsClient.Account.ListNext(page.NextPageLink);
                            accountList.AddRange(page);
                        }
                    }
                }
                catch (Microsoft.Rest.Azure.CloudException e)
                {
                    // Specific cloud exception. Retry.
                    Logger.Instance.Log(e);
                    continue;
                }
                catch (Exception e)
                {
                    // Any other failure, including a missing token in GetAnalyticsClient, is
                    // logged and retried the same way; if the last attempt fails, the method
                    // returns an empty list rather than throwing.
                    Logger.Instance.Log(e);
                    continue;
                }

                foreach (DataLakeAnalyticsAccount account in accountList)
                {
                    var resourceGroupName = GetResourceGroupName(account.Id);
                    result.Add(new AccountExtension(tenantId, subscriptionId, resourceGroupName, account));
                }
                break;
            }

            var sortedResult = new List<AccountExtension>();
            // OrderBy on the name uses the default string comparer.
            foreach (var acct in result.OrderBy((a) => { return a.account.Name; }))
            {
                sortedResult.Add(acct);
            }

            // Sorted by account name.
            return sortedResult;
        }

        private static List<AccountExtension> DoListAllAccounts(string workingFolder)
        {
            // A ConcurrentBag because parallel loop bodies add to it; its order is not fixed, so
            // the result is sorted at the end.
            ConcurrentBag<AccountExtension> result = new ConcurrentBag<AccountExtension>();

            string defaultToken;
            List<string> tokenList;
            // Any cached token is enough to list tenants; with none, an empty list is returned,
            // which leaves the cache empty so the next GetAccountList call tries again.
            if (Authentication.TryGetAvailableCredential(out tokenList))
            {
                defaultToken = tokenList[0];
            }
            else
            {
                return new List<AccountExtension>();
            }

            IPage<Microsoft.Azure.Management.ResourceManager.Models.TenantIdDescription> tenantList = null;
            try
            {
                var credentials = new TokenCredentials(defaultToken);
                using (var subscriptionClient = GetSubscriptionClient(credentials, new Uri(Constants.managementUri)))
                {
                    tenantList = subscriptionClient.Tenants.List();
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("Get tenants failed. Exception {0}", e.Message));
            }

            try
            {
                // Each tenant needs its own cached token; a tenant without one fails all four
                // attempts below and adds no accounts.
                Parallel.ForEach(tenantList, tenant =>
                {
                    var tenantId = tenant.TenantId;

                    // Get subscription list.
                    IPage<Microsoft.Azure.Management.ResourceManager.Models.Subscription> subList = null;
                    for (int i = 0; i <= Constants.retryMax; i++)
                    {
                        try
                        {
                            var credentials = new TokenCredentials(Authentication.GetCredentials(tenantId));
                            using (var subscriptionClient = GetSubscriptionClient(credentials, new Uri(Constants.managementUri)))
                            {
                                subList = subscriptionClient.Subscriptions.List();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Log(ex);
                            continue;
                        }

                        // Runs only after the subscription list was fetched; the break after this
                        // loop ends the retry loop.
                        Parallel.ForEach(subList, sub =>
                        {
                            List<DataLakeAnalyticsAccount> accountList = null;
                            // Same retry as DoListAccountsFromSub: a subscription that fails every
                            // attempt contributes nothing but does not fail the listing.
                            for (int j = 0; j <= Constants.retryMax; j++)
                            {
                                try
                                {
                                    using (var analyticsClient = GetAnalyticsClient(tenantId, sub.SubscriptionId, new Uri(Constants.managementUri)))
                                    {
                                        var page = analyticsClient.Account.List(null, null);
                                        accountList = new List<DataLakeAnalyticsAccount>(page);
                                        while (!string.IsNullOrEmpty(page.NextPageLink))
                                        {
                                            page = analyticsClient.Account.ListNext(page.NextPageLink);
                                            accountList.AddRange(page);
                                        }
                                    }
                                }
                                catch (Microsoft.Rest.Azure.CloudException e)
                                {
                                    // Specific cloud exception. Retry.
                                    Logger.Instance.Log(e);
                                    continue;
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Log(e);
                                    continue;
                                }

                                foreach (DataLakeAnalyticsAccount account in accountList)
                                {
                                    var resourceGroupName = GetResourceGroupName(account.Id);
                                    result.Add(new AccountExtension(tenantId, sub.SubscriptionId, resourceGroupName, account));
                                }
                                break;
                            }
                        });
                        break;
                    }
                });
            }
            catch (AggregateException ag)
            {
                // Exceptions from the inner loop arrive as an AggregateException nested in the
                // outer one; Flatten lifts them into a single level.
                throw ag.Flatten();
            }

            var sortedResult = new List<AccountExtension>();
            // Sorting turns the bag's varying order into name order, but accounts with equal names
            // can come out in either order from run to run.
            foreach (var acct in result.OrderBy((a) => { return a.account.Name; }))
            {
                sortedResult.Add(acct);
            }

            // Sorted by account name.
            return sortedResult;
        }

        /// <summary>
        /// Takes the text between the last "resourceGroups/" (in any case) and the last
        /// "/providers/". Example:
        /// "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.DataLakeAnalytics/accounts/a1"
        /// gives "rg1". Returns null when either is absent or "/providers/" is not after that point.
        /// </summary>
        private static string GetResourceGroupName(string id)
        {
            var resourceGroupKeyLength = "resourceGroups/".Length;
            var found = id.LastIndexOf("resourceGroups/", StringComparison.OrdinalIgnoreCase);
            // When the key is absent, found is -1 and start becomes 14, so the found check below
            // is needed; without it, an id with "/providers/" after index 14 would yield a wrong
            // substring.
            var start = found + resourceGroupKeyLength;
            // This search is case-sensitive, unlike the search for the key.
            var end = id.LastIndexOf("/providers/");
            if (found != -1 && end != -1 && end > start)
            {
                return id.Substring(start, end - start);
            }
            return null;
        }
    }
}
