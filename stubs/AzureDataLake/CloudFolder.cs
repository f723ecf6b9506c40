// Stand-in for the Data Lake client packages: the cloud folder named by AZURE_STANDIN_DIR that
// their calls read and write, and the tenant named by the "tid" claim of a token (no signature is checked).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Management.DataLake.Analytics
{
    internal static class CloudFolder
    {
        internal static string Dir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("AZURE_STANDIN_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    throw new InvalidOperationException("AZURE_STANDIN_DIR names no cloud folder.");
                }
                return dir;
            }
        }

        /// <summary>
        /// cloud.json is read afresh on each call, so an edit shows at once.
        /// </summary>
        internal static JObject Load()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cloud.json")));
        }

        internal static IEnumerable<JObject> Items(JToken parent, string listName)
        {
            return parent[listName] == null ? Enumerable.Empty<JObject>() : parent[listName].Children<JObject>();
        }

        internal static JObject Find(JToken parent, string listName, string name)
        {
            var item = Items(parent, listName).FirstOrDefault(i => string.Equals((string)i["name"], name, StringComparison.Ordinal));
            if (item == null)
            {
                throw new CloudException(string.Format("{0} '{1}' does not exist.", listName, name));
            }
            return item;
        }

        internal static string TenantOfToken(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            try
            {
                return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["tid"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string TenantOf(ServiceClientCredentials credentials)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
            credentials.ProcessHttpRequestAsync(request, CancellationToken.None).Wait();
            var tenantId = TenantOfToken(request.Headers.Authorization == null ? null : request.Headers.Authorization.Parameter);
            if (tenantId == null)
            {
                throw new CloudException("The access token names no tenant.");
            }
            return tenantId;
        }

        internal static IEnumerable<JObject> Subscriptions(JObject cloud, string tenantId)
        {
            return Items(cloud, "tenants").Where(t => (string)t["tenantId"] == tenantId).SelectMany(t => Items(t, "subscriptions"));
        }

        /// <summary>
        /// The accounts that the token's tenant can see, each with its subscription.
        /// </summary>
        internal static IEnumerable<Tuple<JObject, JObject>> Accounts(ServiceClientCredentials credentials)
        {
            return Subscriptions(Load(), TenantOf(credentials)).SelectMany(s => Items(s, "accounts").Select(a => Tuple.Create(s, a)));
        }

        internal static JObject Account(ServiceClientCredentials credentials, string accountName)
        {
            var found = Accounts(credentials).FirstOrDefault(t => string.Equals((string)t.Item2["name"], accountName, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new CloudException(string.Format("Account '{0}' does not exist.", accountName));
            }
            return found.Item2;
        }

        /// <summary>
        /// Request and RequestId stay unset in this stub, whereas the package's calls fill them
        /// from the HTTP exchange.
        /// </summary>
        internal static Task<AzureOperationResponse<T>> Answer<T>(Func<T> body, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return Task.Run(() => new AzureOperationResponse<T> { Body = body(), Response = new HttpResponseMessage(statusCode) });
        }

        internal static Task<AzureOperationResponse<IPage<T>>> AnswerPage<T>(Func<IEnumerable<T>> items)
        {
            return Answer<IPage<T>>(() => new Models.Page<T>(items()));
        }
    }
}
