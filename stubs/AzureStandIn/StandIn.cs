// Stand-in for two outside parties, on http://127.0.0.1:PORT/ and the cloud folder named by
// AZURE_STANDIN_DIR:
// - Azure Resource Manager: GET /tenants, and GET /subscriptions of the tenant named by the "tid"
//   claim of the bearer token (no signature is checked);
// - the local run server of the (local) account: POST /VSCode takes a command line, writes the
//   hex-decoded bytes of uploadRangeEncoded under local/, and saves a submitted job's script as
//   local/jobs/<jobName>.usql. The local U-SQL runtime is not rebuilt: nothing runs the script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Analytics.LocalRunServer;
using Microsoft.Azure.Management.DataLake.Analytics;
using Newtonsoft.Json.Linq;

namespace AzureStandIn
{
    /// <summary>
    /// Routes three paths of one HttpHandler to answer functions: Serve wraps each so that a thrown
    /// exception becomes a 500 text answer, and any status other than 200 is also handed back as
    /// the handler's error message. Tenants and Subscriptions read the cloud folder's JSON, while
    /// LocalRun parses the posted command line and writes files under local/.
    /// </summary>
    public class StandIn : IDisposable
    {
        private delegate int Answer(HttpListenerRequest request, out string text);

        private readonly HttpHandler _httpHandler;

        public static void Main(string[] args)
        {
            using (new StandIn(int.Parse(args[0])))
            {
                Console.WriteLine("Azure stand-in on http://127.0.0.1:{0}/, cloud folder {1}", args[0], CloudFolder.Dir);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public StandIn(int port)
        {
            _httpHandler = new HttpHandler(string.Format("http://127.0.0.1:{0}/", port), "/");
            _httpHandler.RegisterHandler("tenants", Serve(Tenants));
            _httpHandler.RegisterHandler("subscriptions", Serve(Subscriptions));
            _httpHandler.RegisterHandler("VSCode", Serve(LocalRun));
        }

        private static RequestHandler Serve(Answer answer)
        {
            return (string suffix, HttpListenerContext context, out string errorMessage) =>
            {
                int status;
                string text;
                try
                {
                    status = answer(context.Request, out text);
                }
                catch (Exception ex)
                {
                    status = 500;
                    text = ex.Message;
                }
                errorMessage = status == 200 ? null : text;
                HttpHandler.CreateTextualResponse(context.Response, status, text);
                return status == 200;
            };
        }

        private static int Tenants(HttpListenerRequest request, out string text)
        {
            // Answers without reading any Authorization header, unlike Azure Resource Manager,
            // which refuses a tenant listing that carries no bearer token.
            text = Value(CloudFolder.Items(CloudFolder.Load(), "tenants").Select(t =>
                new JObject { ["id"] = "/tenants/" + t["tenantId"], ["tenantId"] = t["tenantId"] }));
            return 200;
        }

        private static int Subscriptions(HttpListenerRequest request, out string text)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            var tenantId = CloudFolder.TenantOfToken(authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null);
            if (tenantId == null)
            {
                text = "{\"error\":{\"code\":\"AuthenticationFailed\",\"message\":\"The access token names no tenant.\"}}";
                return 401;
            }
            text = Value(CloudFolder.Subscriptions(CloudFolder.Load(), tenantId).Select(s => new JObject
            {
                ["id"] = "/subscriptions/" + s["subscriptionId"],
                ["subscriptionId"] = s["subscriptionId"],
                ["displayName"] = s["displayName"],
                ["state"] = "Enabled"
            }));
            return 200;
        }

        private static string Value(IEnumerable<JObject> items)
        {
            return new JObject { ["value"] = new JArray(items) }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A command line of "-name value" pairs, a value quoted or not; a name followed by
        /// another name, or by nothing, has the value "true", as the service reads its own.
        /// </summary>
        private static int LocalRun(HttpListenerRequest request, out string text)
        {
            var commandLine = HttpHandler.GetTextualRequestBody(request);
            var tokens = Regex.Matches(commandLine, @"""[^""]*""|\S+").Select(m => m.Value).ToList();
            var args = new Dictionary<string, string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].StartsWith("-"))
                {
                    var hasValue = i + 1 < tokens.Count && !tokens[i + 1].StartsWith("-");
                    args[tokens[i].Substring(1)] = hasValue ? tokens[++i].Trim('"') : "true";
                }
            }
            string action, storageAction, jobAction;
            args.TryGetValue("action", out action);
            args.TryGetValue("storageAction", out storageAction);
            args.TryGetValue("jobAction", out jobAction);
            var local = Path.Combine(CloudFolder.Dir, "local");
            if (action == "storage" && storageAction == "uploadRangeEncoded" && args.ContainsKey("Content") && args.ContainsKey("datalakePath"))
            {
                var bytes = FromHex(args["Content"]);
                var target = Path.Combine(local, args["datalakePath"].TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, bytes);
                text = bytes.Length.ToString();
                return 200;
            }
            if (action == "job" && jobAction == "submit" && args.ContainsKey("jobName") && args.ContainsKey("scriptContent"))
            {
                var target = Path.Combine(local, "jobs", args["jobName"] + ".usql");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, FromHex(args["scriptContent"]));
                text = target;
                return 200;
            }
            text = "Unsupported command: " + commandLine;
            return 400;
        }

        private static byte[] FromHex(string hex)
        {
            return Convert.FromHexString(hex.StartsWith("0x") ? hex.Substring(2) : hex);
        }

        public void Dispose()
        {
            _httpHandler.Dispose();
        }
    }
}
