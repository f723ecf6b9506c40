// Stand-in for DataLakeAnalyticsCatalogManagementClient of the package
// Microsoft.Azure.Management.DataLake.Analytics, which no registry here serves: the U-SQL catalog
// of an account in cloud.json, each item answered with its own fields and without its child lists.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Management.DataLake.Analytics
{
    public class DataLakeAnalyticsCatalogManagementClient : ServiceClient<DataLakeAnalyticsCatalogManagementClient>
    {
        /// <summary>
        /// userAgent and adlaCatalogDnsSuffix go unused in this stub, which reads the catalog from
        /// cloud.json; the package sends each call over HTTP to the account's host under that DNS
        /// suffix.
        /// </summary>
        public DataLakeAnalyticsCatalogManagementClient(ServiceClientCredentials credentials, string userAgent, string adlaCatalogDnsSuffix)
        {
            Catalog = new CatalogOperations(credentials);
        }

        public CatalogOperations Catalog { get; private set; }
    }

    public class CatalogOperations
    {
        private static readonly string[] s_childLists =
        {
            "databases", "schemas", "assemblies", "credentials", "externalDataSources", "tables", "views",
            "procedures", "tableValuedFunctions", "tableTypes", "types", "partitions", "statistics"
        };

        private readonly ServiceClientCredentials _credentials;

        internal CatalogOperations(ServiceClientCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Walks the catalog down by pairs of list name and item name, from the account's databases.
        /// </summary>
        private JObject Walk(string accountName, string[] path)
        {
            // The account is looked up by name across every subscription that the token's tenant
            // holds, where the package reaches it through the account's own host name.
            JToken node = CloudFolder.Account(_credentials, accountName)["catalog"] ?? new JObject();
            for (int i = 0; i < path.Length; i += 2)
            {
                node = CloudFolder.Find(node, path[i], path[i + 1]);
            }
            return (JObject)node;
        }

        private static JObject WithoutChildLists(JObject item)
        {
            var copy = (JObject)item.DeepClone();
            foreach (var list in s_childLists)
            {
                copy.Remove(list);
            }
            return copy;
        }

        /// <summary>
        /// Items come back as JObject in this stub rather than the package's typed catalog models,
        /// and no OData query is taken.
        /// </summary>
        private Task<AzureOperationResponse<IPage<JObject>>> List(string accountName, string listName, params string[] path)
        {
            return CloudFolder.AnswerPage(() => CloudFolder.Items(Walk(accountName, path), listName).Select(WithoutChildLists));
        }

        private Task<AzureOperationResponse<JObject>> Get(string accountName, params string[] path)
        {
            return CloudFolder.Answer(() => WithoutChildLists(Walk(accountName, path)));
        }

        /// <summary>
        /// Every Next call gives an empty page in this stub, where the package fetches the page
        /// that nextPageLink names.
        /// </summary>
        private static Task<AzureOperationResponse<IPage<JObject>>> Next()
        {
            return CloudFolder.AnswerPage(() => Enumerable.Empty<JObject>());
        }

        public Task<AzureOperationResponse<IPage<JObject>>> ListDatabasesWithHttpMessagesAsync(string accountName) { return List(accountName, "databases"); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListSchemasWithHttpMessagesAsync(string accountName, string databaseName) { return List(accountName, "schemas", "databases", databaseName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListAssembliesWithHttpMessagesAsync(string accountName, string databaseName) { return List(accountName, "assemblies", "databases", databaseName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListCredentialsWithHttpMessagesAsync(string accountName, string databaseName) { return List(accountName, "credentials", "databases", databaseName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListExternalDataSourcesWithHttpMessagesAsync(string accountName, string databaseName) { return List(accountName, "externalDataSources", "databases", databaseName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTablesWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "tables", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListViewsWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "views", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListProceduresWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "procedures", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableValuedFunctionsWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "tableValuedFunctions", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableTypesWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "tableTypes", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTypesWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return List(accountName, "types", "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTablePartitionsWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableName) { return List(accountName, "partitions", "databases", databaseName, "schemas", schemaName, "tables", tableName); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableStatisticsWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableName) { return List(accountName, "statistics", "databases", databaseName, "schemas", schemaName, "tables", tableName); }

        public Task<AzureOperationResponse<IPage<JObject>>> ListDatabasesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListSchemasNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListAssembliesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListCredentialsNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListExternalDataSourcesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTablesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListViewsNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListProceduresNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableValuedFunctionsNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableTypesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTypesNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTablePartitionsNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }
        public Task<AzureOperationResponse<IPage<JObject>>> ListTableStatisticsNextWithHttpMessagesAsync(string nextPageLink) { return Next(); }

        public Task<AzureOperationResponse<JObject>> GetDatabaseWithHttpMessagesAsync(string accountName, string databaseName) { return Get(accountName, "databases", databaseName); }
        public Task<AzureOperationResponse<JObject>> GetSchemaWithHttpMessagesAsync(string accountName, string databaseName, string schemaName) { return Get(accountName, "databases", databaseName, "schemas", schemaName); }
        public Task<AzureOperationResponse<JObject>> GetAssemblyWithHttpMessagesAsync(string accountName, string databaseName, string assemblyName) { return Get(accountName, "databases", databaseName, "assemblies", assemblyName); }
        public Task<AzureOperationResponse<JObject>> GetCredentialWithHttpMessagesAsync(string accountName, string databaseName, string credentialName) { return Get(accountName, "databases", databaseName, "credentials", credentialName); }
        public Task<AzureOperationResponse<JObject>> GetExternalDataSourceWithHttpMessagesAsync(string accountName, string databaseName, string externalDataSourceName) { return Get(accountName, "databases", databaseName, "externalDataSources", externalDataSourceName); }
        public Task<AzureOperationResponse<JObject>> GetTableWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "tables", tableName); }
        public Task<AzureOperationResponse<JObject>> GetViewWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string viewName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "views", viewName); }
        public Task<AzureOperationResponse<JObject>> GetProcedureWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string procedureName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "procedures", procedureName); }
        public Task<AzureOperationResponse<JObject>> GetTableValuedFunctionWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableValuedFunctionName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "tableValuedFunctions", tableValuedFunctionName); }
        public Task<AzureOperationResponse<JObject>> GetTableTypeWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableTypeName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "tableTypes", tableTypeName); }
        public Task<AzureOperationResponse<JObject>> GetTablePartitionWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableName, string partitionName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "tables", tableName, "partitions", partitionName); }
        public Task<AzureOperationResponse<JObject>> GetTableStatisticWithHttpMessagesAsync(string accountName, string databaseName, string schemaName, string tableName, string statisticsName) { return Get(accountName, "databases", databaseName, "schemas", schemaName, "tables", tableName, "statistics", statisticsName); }
    }
}
