/*
 * Handles HTTP requests that compile, submit, query, list and register assemblies for U-SQL jobs
 * on Azure Data Lake Analytics. Each handler writes its result into the HttpListenerContext
 * response. When a handler catches an exception it writes no response; it returns false with
 * errorMessage and a 400 status, and the caller must report them. Compile and both submit paths
 * share JobOperation, which calls preFunc to build a JobInformation, opFunc to call the service,
 * and postFunc to format a clean success. RegisterAssembly builds a U-SQL script, uploads files
 * through PrepareForRegister and submits the script as a job. List pages through the service and
 * caches results in a static dictionary keyed by account and continueBrowse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Analytics.LocalRunServer;
using Microsoft.Azure.Management.DataLake.Analytics;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;
using Newtonsoft.Json;
using LocalRunCommonForDotNetCore;

namespace DataLakeConsoleAppDotNet
{
    /// <summary>
    /// All members are static, so concurrent requests share the one job-list cache below and
    /// nothing else in this class.
    /// </summary>
    public class Job
    {
        // Cache joblist. Key as accountName and continueBrowse. Refresh the cache if "False" is identified.
        private static ConcurrentDictionary<Tuple<string, string>, List<JobExtension>> _cachedJobList =
           new ConcurrentDictionary<Tuple<string, string>, List<JobExtension>>();

        /// <summary>
        /// Get management client.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        /// <seealso cref="http://msdn.microsoft.com/en-us/office/office365/howto/common-adal-samples#bk_native_powershell."/>
        public static DataLakeAnalyticsJobManagementClient GetJobClient(String tenantId)
        {
            // The tenant's access token from Authentication is wrapped as bearer credentials. A
            // new client is built on every call, and each caller disposes it in a using block.
            string credential = Authentication.GetCredentials(tenantId);
            var credentials = new TokenCredentials(credential);
            var client = new DataLakeAnalyticsJobManagementClient(credentials, "", "azuredatalakeanalytics.net");
            client.SetUserAgent(Utils.UserAgentPrefix);
            return client;
        }

        /// <summary>
        /// Reset cached job list.
        /// </summary>
        public static void ResetCache()
        {
            // Empties the cache for every account, so the next List call queries the service even
            // when go is "false".
            _cachedJobList.Clear();
        }

        /// <summary>
        /// A common method to compile or submit job
        /// </summary>
        /// <param name="scriptContent"></param>
        /// <param name="p"></param>
        /// <param name="context"></param>
        /// <param name="returnMessage"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        /// <param name="opFunc"></param>
        /// <param name="preFunc"></param>
        /// <param name="postFunc"></param>
        /// <returns></returns>
        private static bool JobOperation(string scriptContent, Parameters p, HttpListenerContext context,
                                         ref string returnMessage, out string errorMessage, out int statusCode,
                                         Func<DataLakeAnalyticsJobManagementClient, string, JobInformation, Task<AzureOperationResponse<JobInformation>>> opFunc,
                                         Func<AccountInformation, USqlJobProperties, StringBuilder, JobInformation> preFunc,
                                         Func<AccountInformation, JobInformation, String> postFunc)
        {
            errorMessage = null;
            StringBuilder extraMessage = new StringBuilder();

            // Starts at 200 so that a clean remote run reports the service's status. Both catch
            // blocks below replace it with 400.
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var account = p.accountName;
                // For the local account, none of the three delegates runs. The script is always
                // sent to the local run server as a submit action, even for Compile.
                if (account.Equals(Constants.localAccount))
                {
                    // The script is passed hex-encoded inside the quoted -scriptContent argument,
                    // so its own quotes and line breaks do not appear in the command text.
                    string data = string.Format(@"-action job -jobAction submit -jobName {0} -scriptContent ""{1}""",
                                                p.jobName,
                                                Utils.ToHexString(Encoding.ASCII.GetBytes(scriptContent), 0, scriptContent.Length, true));
                    String uri = String.Format("http://{0}/VSCode", p.localRunServer);
                    // PostCommand returns the HTTP status and replaces returnMessage with the
                    // server's reply, discarding any note the caller had accumulated.
                    statusCode = Utils.PostCommand(data, uri, out returnMessage);
                }
                else
                {
                    var tenantId = p.tenantId;
                    var subscriptionId = p.subscriptionId;
                    var resourceGroupName = p.resourceGroupName;
                    var workingFolder = p.workingFolder;
                    var runtimeVersion = p.runtimeVersion;

                    // A null runtime version becomes the literal "default".
                    var jobProperties = new USqlJobProperties(scriptContent)
                    {
                        RuntimeVersion = runtimeVersion == null ? "default" : runtimeVersion
                    };

                    var accountInfo = new AccountInformation(account, tenantId, subscriptionId, resourceGroupName, workingFolder);
                    // The account details are recorded before preFunc runs, because the submit
                    // preFunc looks the account up through Accounts.GetAccount.
                    Accounts.UpdateAccountInformation(accountInfo);

                    // preFunc may append notes, such as the defaults it applied, to extraMessage.
                    // Those notes are added to returnMessage before any service output.
                    var jobInfo = preFunc(accountInfo, jobProperties, extraMessage);
                    returnMessage += extraMessage.ToString();

                    using (var client = GetJobClient(accountInfo.tenantId))
                    {
                        // .Result blocks until the service call finishes. A failed call is
                        // rethrown wrapped in an AggregateException and is handled by the first
                        // catch.
                        var response = opFunc(client, accountInfo.accountName, jobInfo).Result;
                        var body = response.Body;
                        var usqlJobProperties = body.Properties as USqlJobProperties;
                        statusCode = (int)response.Response.StatusCode;

                        // Output takes precedence in this order: service error messages, then
                        // U-SQL diagnostics, then postFunc. Each error or diagnostic is serialized
                        // to JSON and concatenated without a separator.
                        if (body.ErrorMessage != null && body.ErrorMessage.Count > 0)
                        {
                            foreach (var message in body.ErrorMessage)
                            {
                                returnMessage += JsonConvert.SerializeObject(message);
                            }
                        }
                        else if (usqlJobProperties != null && usqlJobProperties.Diagnostics != null && usqlJobProperties.Diagnostics.Count > 0)
                        {
                            foreach (var message in usqlJobProperties.Diagnostics)
                            {
                                returnMessage += JsonConvert.SerializeObject(message);
                            }
                        }
                        else
                        {
                            // postFunc runs only when the body has neither error messages nor
                            // diagnostics.
                            returnMessage += postFunc(accountInfo, body);
                        }
                    }
                }

                // The response is written only when no exception occurred. Otherwise the caller
                // receives errorMessage and the 400 status and must answer the request itself.
                HttpHandler.CreateTextualResponse(context.Response, statusCode, returnMessage);
            }
            catch (AggregateException ex)
            {
                // errorMessage is null at this point, and appending to null yields just the
                // aggregated message.
                errorMessage += Utils.GetAggregatedExceptionMessage(ex);
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            catch (Exception ex)
            {
                errorMessage += ex.Message;
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            // Only 200 counts as success. Any other status, including other 2xx codes, returns
            // false even though the response has already been written.
            return statusCode == (int)HttpStatusCode.OK;
        }

        /// <summary>
        /// Use job method to build job. By default, this method will return compile info.
        /// Once user needs to run submit/build code or have one click submit in the near future, this function can be reused.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        internal static bool Compile(Parameters p, HttpListenerContext context,
            out string errorMessage, out int statusCode)
        {
            string returnMessage = null;
            var scriptPath = p.scriptPath;
            // This check is outside JobOperation's try block, so a missing script throws to the
            // caller instead of becoming a 400.
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException(scriptPath);
            }

            var scriptContent = File.ReadAllText(scriptPath);

            // Uses the service's build operation, which compiles without running. The job is named
            // after the script file without its extension; for example, "C:\s\query.usql" becomes
            // "query".
            return JobOperation(scriptContent, p, context, ref returnMessage, out errorMessage, out statusCode,
                (client, accountName, compilation) => client.Job.BuildWithHttpMessagesAsync(accountName, compilation),
                (accountInfo, jobProperties, extraInfo) =>
                {
                    // Semantic mode makes the build check names and types without running the job.
                    jobProperties.CompileMode = Microsoft.Azure.Management.DataLake.Analytics.Models.CompileMode.Semantic;
                    var compilationInfo = new JobInformation(Path.GetFileNameWithoutExtension(scriptPath), JobType.USql, jobProperties);
                    return compilationInfo;
                },
                (accountInfo, submitJobInfo) =>
                {
                    // On success, the build's Result field is returned as JSON.
                    return JsonConvert.SerializeObject(submitJobInfo.Result);
                });
        }

        /// <summary>
        /// Submit U-SQL by job method.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        internal static bool Submit(Parameters p, HttpListenerContext context,
            out string errorMessage, out int statusCode)
        {
            string returnMessage = null;
            var scriptPath = p.scriptPath;
            // As in Compile, a missing file throws FileNotFoundException to the caller and does
            // not become a 400.
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException(scriptPath);
            }

            var scriptContent = File.ReadAllText(scriptPath);
            // returnMessage starts null, so the response holds only the notes and the service
            // output.
            return Submit(scriptContent, p, context,  ref returnMessage, out errorMessage, out statusCode);
        }

        /// <summary>
        /// Submit U-SQL by job method.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        internal static bool SubmitContent(Parameters p, HttpListenerContext context,
            out string errorMessage, out int statusCode)
        {
            string returnMessage = null;
            // The script text comes directly from the request parameters; no file is read.
            var scriptContent = p.scriptContent;
            return Submit(scriptContent, p, context, ref returnMessage, out errorMessage, out statusCode);
        }

        /// <summary>
        /// Submit U-SQL by job method.
        /// </summary>
        /// <param name="scriptContent"></param>
        /// <param name="p"></param>
        /// <param name="context"></param>
        /// <param name="returnMessage"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        private static bool Submit(string scriptContent, Parameters p, HttpListenerContext context,
            ref string returnMessage, out string errorMessage, out int statusCode)
        {
            // The create call uses the job id that preFunc generated, so that id becomes the job's
            // identity in the service.
            return JobOperation(scriptContent, p, context, ref returnMessage,out errorMessage, out statusCode,
                (client, accountName, submitJob) => client.Job.CreateWithHttpMessagesAsync(accountName, submitJob.JobId.Value, submitJob),
                (accountInfo, jobProperties, extraInfo) =>
                {
                    // A blank line separates the notes that follow from any text already in
                    // returnMessage.
                    extraInfo.AppendLine();
                    var owner = Authentication.UserName;
                    // Each submission gets a fresh Guid as its job id. The owner is the user name
                    // currently held by Authentication.
                    var submitJob = new JobInformation(p.jobName, JobType.USql, jobProperties, Guid.NewGuid(), owner);

                    string dopParam = p.degreeOfParallelism;
                    string prioParam = p.priority;
                    int dopValue;
                    int prioValue;

                    // A missing or non-numeric priority falls back to 1000, and a note about the
                    // default is added to the response.
                    if (!int.TryParse(prioParam, out prioValue))
                    {
                        prioValue = 1000;
                        extraInfo.AppendLine("Use default priority: " + prioValue);
                    }

                    // A missing or non-numeric degree of parallelism falls back to 5, also with a
                    // note.
                    if (!int.TryParse(dopParam, out dopValue))
                    {
                        dopValue = 5;
                        extraInfo.AppendLine("Use default degree of parallelism: " + dopValue);
                    }

                    // Check with account MaxDegreeOfParallelismPerJob
                    var dlaAccount = Accounts.GetAccount(accountInfo.tenantId, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, accountInfo.workingFolder);

                    var maxDop = dlaAccount.MaxDegreeOfParallelismPerJob;
                    // The value is clamped to the account's per-job maximum when the account
                    // defines one. For example, a request of "20" on an account whose maximum is
                    // 10 submits 10 and adds a note.
                    if (maxDop.HasValue && dopValue > maxDop)
                    {
                        dopValue = maxDop.Value;
                        extraInfo.AppendLine("Use max degree of parallelism: " + dopValue);
                    }

                    submitJob.DegreeOfParallelism = dopValue;
                    submitJob.Priority = prioValue;
                    return submitJob;
                },
                (accountInfo, submitJobInfo) =>
                {
                    // Builds the job's resource link from the subscription, resource group,
                    // account name and job id.
                    var jobResourceLink = String.Format(Constants.jobUrlFormat, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, submitJobInfo.JobId);
                    // The success response is a JSON object with JobUrl and JobId, not the full
                    // job information.
                    return JsonConvert.SerializeObject(new JobResult() { JobUrl = jobResourceLink, JobId = submitJobInfo.JobId.ToString() });
                });
        }

        /// <summary>
        /// Holds the two fields serialized as the reply to a successful submit.
        /// </summary>
        private struct JobResult
        {
            public String JobUrl;
            public String JobId;
        }

        /// <summary>
        /// Get job result by job method.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        internal static bool GetJobInfo(Parameters query, HttpListenerContext context,
            out string errorMessage, out int statusCode)
        {
            string returnMessage = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var accountInfo = new AccountInformation(query.accountName, query.tenantId, query.subscriptionId, query.resourceGroupName, query.workingFolder);
                // The account is recorded the same way as for compile and submit before the client
                // is created.
                Accounts.UpdateAccountInformation(accountInfo);

                using (var client = GetJobClient(accountInfo.tenantId))
                {
                    // new Guid throws FormatException on a malformed or null uuid. That exception
                    // reaches the general catch and becomes a 400.
                    var response = client.Job.GetWithHttpMessagesAsync(accountInfo.accountName, new Guid(query.uuid)).Result;

                    statusCode = (int)response.Response.StatusCode;
                    // The whole job information body is serialized as the response.
                    returnMessage = JsonConvert.SerializeObject(response.Body);
                    HttpHandler.CreateTextualResponse(context.Response, statusCode, returnMessage);
                }
            }
            catch (AggregateException ex)
            {
                errorMessage = Utils.GetAggregatedExceptionMessage(ex);
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            return statusCode == (int)HttpStatusCode.OK;
        }

        /// <summary>
        /// Copies runtimeVersion as given, which may be null, and throws FileNotFoundException when
        /// the script file does not exist.
        /// </summary>
        private static void getScriptContentAndRuntimeVersion (Parameters query, out string scriptContent, out string runtimeVersion)
        {
            var scriptPath = query.scriptPath;
            runtimeVersion = query.runtimeVersion;
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException(scriptPath);
            }
            scriptContent = File.ReadAllText(scriptPath);
        }

        // Prepare IF-NOT-EXISTS, DATABASE, DPReferences etc.
        private static string PrepareForRegister(string filePath, Parameters p)
        {
            // Paths that Utils.IsKonaUrl accepts are not read or uploaded. They are only wrapped
            // in double quotes for use in the FROM clause.
            if (Utils.IsKonaUrl(filePath))
            {
                return String.Format(@"""{0}""", filePath);
            }
            else
            {
                byte[] file = null;
                try
                {
                    // Only an IOException is rewrapped with a message. Other read failures, such
                    // as access denied, propagate unchanged.
                    file = File.ReadAllBytes(filePath);
                }
                catch (IOException e)
                {
                    throw new InvalidOperationException("Read Assembly file failed." + e.Message);
                }

                if (file.Length < 0)
                {
                    return Utils.ToHexString(file, 0, file.Length, true);
                }
                else
                {
                    string resultFilePath = null;
                    // These fields on the shared Parameters object tell the upload to send the
                    // whole file from offset 0. Each call to this method overwrites them.
                    p.localPath = filePath;
                    p.offset = 0;
                    p.length = file.Length;

                    if (p.accountName == Constants.localAccount)
                    {
                        // A Guid in the name keeps repeated registrations of the same file from
                        // colliding. For example, "My.dll" becomes "/Cache_<guid>_My.dll".
                        var destPath = String.Format("/Cache_{0}_{1}", Guid.NewGuid(), Path.GetFileName(filePath));

                        resultFilePath = String.Format(@"""{0}""", destPath);

                        // DpiRegister starts with '/'.
                        p.datalakePath = destPath;
                        string errMsg;
                        // Any status other than 200 from the local upload throws, which aborts the
                        // whole registration.
                        if (DatalakeLocalHost.UploadToLocal(p, out errMsg) != (int)HttpStatusCode.OK)
                        {
                            throw new InvalidOperationException("Upload " + filePath + " failed." + errMsg);
                        }
                    }
                    else
                    {
                        // remember the file path in ADL
                        var dlsFilePath = String.Format("/RegisterAssembly/Cache_{0}/{1}", Guid.NewGuid(),
                            Path.GetFileName(filePath));
                        p.datalakePath = dlsFilePath;
                        string dlsHost = DatalakeLocalHost.UploadRange(p);
                        resultFilePath = String.Format(@"""adl://{0}.azuredatalakestore.net{1}""", dlsHost,
                            dlsFilePath);
                    }

                    // The returned path is already wrapped in double quotes, ready to use in a
                    // U-SQL FROM clause.
                    return resultFilePath;
                }
            }
        }

        /// <summary>
        /// Register assembly
        /// </summary>
        /// <param name="query"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        internal static bool RegisterAssembly(Parameters query, HttpListenerContext context,
            out string errorMessage, out int statusCode)
        {
            string returnMessage = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;

            // This returns before anything is written to the response; the caller reports the
            // error.
            if (string.IsNullOrEmpty(query.assemblyPath))
            {
                errorMessage = "assemblyPath cannot be null or empty.";
                statusCode = (int)HttpStatusCode.BadRequest;
                return false;
            }

            // prepare a list
            List<string> assemblies = new List<string>();
            // The main assembly comes first, so its DROP and CREATE statements precede those of
            // the dependencies.
            assemblies.Add(query.assemblyPath);
            if (!string.IsNullOrEmpty(query.dependencies) && query.dependencies.Length > 0)
            {
                // Each comma-separated dependency gets its own CREATE ASSEMBLY statement. Only the
                // main assembly receives the resources.
                var dependenciesArray = query.dependencies.Split(',');
                foreach (var depend in dependenciesArray)
                {
                    assemblies.Add(depend);
                }
            }

            StringBuilder concatRegisterAssemblyUsql = new StringBuilder();
            // Every later statement runs in the database named by the request.
            concatRegisterAssemblyUsql.Append($"USE DATABASE [{query.databaseName}];");
            concatRegisterAssemblyUsql.Append(Environment.NewLine);

            foreach (var assemblyFile in assemblies)
            {
                // create one 'CREATE ASSEMBLY' statement for each assembly file which may contain many resources.
                string assemblyName = Path.GetFileNameWithoutExtension(assemblyFile);
                // With replaceIfExists, each assembly is dropped before it is created, so
                // registering a name that already exists does not fail.
                if (query.replaceIfExists)
                {
                    // query.replaceIfExists true means DROP first, always use 'DROP ASSEMBLY IF EXISTS [{0}]' to avoid double prompts in server side.
                    concatRegisterAssemblyUsql.Append($"DROP ASSEMBLY IF EXISTS [{assemblyName}];");
                    concatRegisterAssemblyUsql.Append(Environment.NewLine);
                }

                // Uploads the file when needed and returns the quoted source path used in the FROM
                // clause.
                string assemblyFilePath = PrepareForRegister(assemblyFile, query);
                if (assemblyFilePath == null)
                {
                    throw new InvalidOperationException("Failed to prepare for " + assemblyFile);
                }

                // tell user to wait for a little seconds
                if (Utils.IsKonaUrl(assemblyFilePath.Trim('"')))
                {
                    returnMessage += "Register assemblies larger than 15KB requires an Azure Data Lake Store location for "
                                      + "temporary file storage. The temporary file path is " + assemblyFilePath;
                }

                // add resources
                if (assemblyFile.Equals(query.assemblyPath) && query.resources != null && query.resources.Length > 0)
                {
                    // Resources are gathered into a parenthesized list, for example (r1 AS "a", r2
                    // AS "b"). Each resource is uploaded the same way as an assembly.
                    StringBuilder resourcePaths = new StringBuilder("(");
                    var resources = query.resources.Split(new[] { ',' });

                    foreach (var resource in resources)
                    {
                        var resPath = PrepareForRegister(resource, query);
                        if (resPath == null)
                        {
                            throw new InvalidOperationException("Failed to prepare for resource " + resource);
                        }
                        // A length greater than 1 means an entry follows the opening parenthesis,
                        // so commas appear only between entries.
                        if (resourcePaths.Length > 1)
                        {
                            resourcePaths.Append(", ");
                        }

                        // Each resource is named after its file name without the extension; for
                        // example, "data\lookup.txt" becomes "lookup".
                        resourcePaths.Append(String.Format(@"{0} AS ""{1}""", resPath, Path.GetFileNameWithoutExtension(resource)));
                    }
                    resourcePaths.Append(")");

                    // Produces CREATE ASSEMBLY [name] FROM "path" WITH ADDITIONAL_FILES = (...);
                    // on a single line.
                    concatRegisterAssemblyUsql.Append($"CREATE ASSEMBLY [{assemblyName}] FROM {assemblyFilePath} WITH ADDITIONAL_FILES = {resourcePaths.ToString()};");
                    concatRegisterAssemblyUsql.Append(Environment.NewLine);
                }
                // register assembly without resource
                else
                {
                    concatRegisterAssemblyUsql.Append($"CREATE ASSEMBLY [{assemblyName}] FROM {assemblyFilePath};");
                    concatRegisterAssemblyUsql.Append(Environment.NewLine);
                }
            }

            // Submit one job
            query.jobName = "RegisterAssembly" + Path.GetFileNameWithoutExtension(query.assemblyPath);
            // A fixed priority of 1000 and a parallelism of 1 replace any values the caller sent.
            // Submit's preFunc parses these strings.
            query.priority = "1000";
            query.degreeOfParallelism = "1";

            // All statements run as one job. The upload note in returnMessage is passed by ref and
            // stays ahead of the submit notes.
            return Submit(concatRegisterAssemblyUsql.ToString(), query, context, ref returnMessage, out errorMessage, out statusCode);
        }

        /// <summary>
        /// List jobs.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <param name="statusCode"></param>
        internal static bool List(Parameters query, HttpListenerContext context, 
            out string errorMessage, out int statusCode)
        {
            var jobExtensionList = new List<JobExtension>();
            string returnMessage = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                // Support to reuse local cache first if exist
                var cacheTuple = new Tuple<string, string>(query.accountName, query.continueBrowse);
                // The cache is used only when go is "false" and an entry exists. Because the key
                // pairs the account with continueBrowse, each page offset is cached separately.
                if (query.go.Equals("false") && _cachedJobList.ContainsKey(cacheTuple))
                {
                    jobExtensionList.AddRange(_cachedJobList[cacheTuple]);
                }
                else
                {
                    // "<< more >>" should not be added in cache.
                    if (query.continueBrowse == "false")
                    {
                        // A first-page request starts with a "<< refresh >>" entry. That entry is
                        // stored in the cache along with the jobs.
                        jobExtensionList.Add(new JobExtension("<< refresh >>", ""));

                        // Remove old cache, otherwise the cached dictionary is too large
                        foreach (var key in _cachedJobList.Keys)
                        {
                            if (key.Item1.Equals(query.accountName))
                            {
                                List<JobExtension> cachedValue;
                                // If the key has already gone, for example because another request
                                // removed it, the whole cache is cleared.
                                if (!_cachedJobList.TryRemove(key, out cachedValue))
                                {
                                    _cachedJobList.Clear();
                                }
                            }
                        }
                    }

                    var accountInfo = new AccountInformation(query.accountName, query.tenantId, query.subscriptionId, query.resourceGroupName, query.workingFolder);
                    Accounts.UpdateAccountInformation(accountInfo);

                    // Builds the OData paging, filter and ordering from the request; see
                    // GenerateJobListParameters.
                    var options = GenerateJobListParameters(query);

                    using (var client = GetJobClient(accountInfo.tenantId))
                    {
                        // The job id is left empty so that each JobExtension appends its own id to
                        // this prefix.
                        var jobUrlPrefix = String.Format(Constants.jobUrlFormat, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, "");
                        // query.select is passed through as the OData select clause.
                        var response = client.Job.ListWithHttpMessagesAsync(accountInfo.accountName,options, query.select).Result;

                        var page = response.Body;

                        // Follows NextPageLink until the service returns none, adding every job
                        // from every page to the list.
                        while (true)
                        {
                            foreach (var jobDetail in page)
                            {
                                jobExtensionList.Add(new JobExtension(jobDetail, jobUrlPrefix));
                            }

                            if (!string.IsNullOrEmpty(page.NextPageLink))
                            {
                                // Each next-page call also blocks on .Result, so a failure here is
                                // caught like the first call.
                                page = client.Job.ListNextWithHttpMessagesAsync(page.NextPageLink).Result.Body;
                                continue;
                            }

                            break;
                        }

                        // A copy is stored, so the "<< more >>" added below stays out of the cache.
                        _cachedJobList[cacheTuple] = new List<JobExtension>(jobExtensionList);
                    }
                }
                // "<< more >>" is appended to every successful response, whether it came from the
                // cache or the service.
                jobExtensionList.Add(new JobExtension("<< more >>", ""));

                // Each entry is serialized as its job information, URL and name; the marker
                // entries have no job information.
                returnMessage = JsonConvert.SerializeObject(jobExtensionList);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, returnMessage);
            }
            catch (AggregateException ex)
            {
                errorMessage = Utils.GetAggregatedExceptionMessage(ex);
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                statusCode = (int)HttpStatusCode.BadRequest;
            }
            return statusCode == (int)HttpStatusCode.OK;
        }
        /// <summary>
        /// Generate job list parameters based on http parameters.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private static ODataQuery<JobInformation> GenerateJobListParameters(Parameters query)
        {
            // Top defaults to 300. Skip is null for the first page and otherwise parses
            // continueBrowse; for example, "300" skips the newest 300 jobs. A non-numeric value
            // throws FormatException, which List turns into a 400. Jobs are ordered newest first
            // by submit time.
            return new ODataQuery<JobInformation>
            {
                Top = query.top.HasValue ? query.top.Value : 300,
                Skip = query.continueBrowse == "false" ? (int?)null : Int32.Parse(query.continueBrowse),
                Filter = query.filter,
                OrderBy = "submitTime desc"
            };
        }
    }
}
