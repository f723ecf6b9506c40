// Stand-in for DataLakeAnalyticsAccountManagementClient of the package
// Microsoft.Azure.Management.DataLake.Analytics, which no registry here serves: the accounts of a
// subscription and their storage containers, read from cloud.json of the cloud folder.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Management.DataLake.Analytics
{
    public class DataLakeAnalyticsAccountManagementClient : ServiceClient<DataLakeAnalyticsAccountManagementClient>
    {
        /// <summary>
        /// baseUri and userAgent go unused in this stub, which reads cloud.json; the package sends
        /// its requests to baseUri.
        /// </summary>
        public DataLakeAnalyticsAccountManagementClient(Uri baseUri, ServiceClientCredentials credentials, string userAgent, params DelegatingHandler[] handlers)
            : base(handlers)
        {
            Credentials = credentials;
            Account = new AccountOperations(this);
            StorageAccounts = new StorageAccountsOperations(this);
        }

        public string SubscriptionId { get; set; }

        internal ServiceClientCredentials Credentials { get; private set; }

        public AccountOperations Account { get; private set; }

        public StorageAccountsOperations StorageAccounts { get; private set; }

        internal JObject FindSubscription()
        {
            var subscription = CloudFolder.Subscriptions(CloudFolder.Load(), CloudFolder.TenantOf(Credentials))
                .FirstOrDefault(s => (string)s["subscriptionId"] == SubscriptionId);
            if (subscription == null)
            {
                throw new CloudException(string.Format("Subscription '{0}' does not exist.", SubscriptionId));
            }
            return subscription;
        }

        /// <summary>
        /// The account of SubscriptionId, in the token's tenant, that stands in that resource group.
        /// </summary>
        internal JObject FindAccount(string resourceGroupName, string accountName)
        {
            var account = CloudFolder.Items(FindSubscription(), "accounts").FirstOrDefault(a =>
                string.Equals((string)a["name"], accountName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)a["resourceGroup"], resourceGroupName, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                throw new CloudException(string.Format("Account '{0}' does not exist in resource group '{1}'.", accountName, resourceGroupName));
            }
            return account;
        }
    }

    public class AccountOperations
    {
        private readonly DataLakeAnalyticsAccountManagementClient _client;

        internal AccountOperations(DataLakeAnalyticsAccountManagementClient client)
        {
            _client = client;
        }

        public DataLakeAnalyticsAccount Get(string resourceGroupName, string accountName)
        {
            return ToAccount(_client.SubscriptionId, _client.FindAccount(resourceGroupName, accountName));
        }

        /// <summary>
        /// odataQuery and select are ignored in this stub, so every account of the subscription
        /// comes back; the package passes them to the service as query options.
        /// </summary>
        public IPage<DataLakeAnalyticsAccount> List(ODataQuery<DataLakeAnalyticsAccount> odataQuery = null, string select = null)
        {
            return new Page<DataLakeAnalyticsAccount>(CloudFolder.Items(_client.FindSubscription(), "accounts").Select(a => ToAccount(_client.SubscriptionId, a)));
        }

        /// <summary>
        /// An empty page in this stub, where the package fetches the page that nextPageLink names.
        /// </summary>
        public IPage<DataLakeAnalyticsAccount> ListNext(string nextPageLink)
        {
            return new Page<DataLakeAnalyticsAccount>(Enumerable.Empty<DataLakeAnalyticsAccount>());
        }

        private static DataLakeAnalyticsAccount ToAccount(string subscriptionId, JObject account)
        {
            return new DataLakeAnalyticsAccount
            {
                Id = string.Format("/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.DataLakeAnalytics/accounts/{2}", subscriptionId, account["resourceGroup"], account["name"]),
                Name = (string)account["name"],
                DefaultDataLakeStoreAccount = (string)account["defaultDataLakeStoreAccount"],
                DataLakeStoreAccounts = (account["dataLakeStoreAccounts"] ?? new JArray()).Select(n => new DataLakeStoreAccountInformation { Name = (string)n }).ToList(),
                StorageAccounts = CloudFolder.Items(account, "storageAccounts").Select(s => new StorageAccountInformation { Name = (string)s["name"] }).ToList(),
                MaxDegreeOfParallelismPerJob = (int?)account["maxDegreeOfParallelismPerJob"]
            };
        }
    }

    public class StorageAccountsOperations
    {
        private readonly DataLakeAnalyticsAccountManagementClient _client;

        internal StorageAccountsOperations(DataLakeAnalyticsAccountManagementClient client)
        {
            _client = client;
        }

        public Task<AzureOperationResponse<IPage<StorageContainer>>> ListStorageContainersWithHttpMessagesAsync(string resourceGroupName, string accountName, string storageAccountName)
        {
            return CloudFolder.AnswerPage(() =>
                CloudFolder.Items(CloudFolder.Find(_client.FindAccount(resourceGroupName, accountName), "storageAccounts", storageAccountName), "containers")
                    .Select(c => new StorageContainer { Name = (string)c["name"] }));
        }

        /// <summary>
        /// Likewise empty in this stub; the package follows nextPageLink.
        /// </summary>
        public Task<AzureOperationResponse<IPage<StorageContainer>>> ListStorageContainersNextWithHttpMessagesAsync(string nextPageLink)
        {
            return CloudFolder.AnswerPage(() => Enumerable.Empty<StorageContainer>());
        }

        public Task<AzureOperationResponse<IPage<SasTokenInformation>>> ListSasTokensWithHttpMessagesAsync(string resourceGroupName, string accountName, string storageAccountName, string containerName)
        {
            return CloudFolder.AnswerPage(() =>
            {
                var storage = CloudFolder.Find(_client.FindAccount(resourceGroupName, accountName), "storageAccounts", storageAccountName);
                var container = CloudFolder.Find(storage, "containers", containerName);
                return new[] { new SasTokenInformation { AccessToken = (string)container["sasToken"] } };
            });
        }
    }
}
