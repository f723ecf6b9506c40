/*
 * Serves a local HTTP endpoint under the "/DataLake" prefix. It takes POSTed command-line-style
 * argument text, parses it into Parameters and dispatches on the "action" argument to handlers for
 * jobs, accounts, catalog metadata, storage, credentials, ping and exit. Metadata, storage and
 * credential actions are dispatched a second time through their own lowercase-keyed tables.
 * Catalog calls use a Data Lake Analytics catalog client that follows page links, and storage
 * calls use a Data Lake Store file-system client. Transfers split a byte range into regions, copy
 * them in parallel and record progress in a static table keyed by track id, which CheckStatus
 * reads.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Analytics.LocalRunServer;
using LocalRunCommonForDotNetCore;
using Microsoft.Azure.Management.DataLake.Analytics;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Azure.Management.DataLake.Store;
using Microsoft.Azure.Management.DataLake.Store.Models;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;

namespace DataLakeConsoleAppDotNet
{
    /// <summary>
    /// Owns one HttpHandler and four action tables, which are filled in the constructor. A handler
    /// either writes its own HTTP response and leaves its response out-value null, or sets that
    /// out-value for the dispatcher to write. A handler that fails returns false with its error
    /// text in that out-value.
    /// </summary>
    public class DatalakeLocalHost : IDisposable
    {
        #region private fields
				/// <summary>
				/// Validates a request and parses its arguments; returns null on success, or an
				/// error message that the dispatcher turns into a 400.
				/// </summary>
				private delegate string CheckRequestAndGetArgumentsDelegate(HttpListenerRequest request, out NameValueCollection args);

				/// <summary>
				/// Signature of every action handler: returns true on success and passes back text
				/// for the dispatcher to send (null when the handler already wrote its own
				/// response) plus the HTTP status to use.
				/// </summary>
				private delegate bool QueryActionDelegate(Parameters query, HttpListenerContext context, out string response, out int statusCode);

        public static string OS = "win";

				/// <summary>
				/// Credential actions only report success or failure; CredentialActionsHandler
				/// supplies the empty 200 response itself.
				/// </summary>
				private delegate bool CredentialActionDelegate(Parameters p);
				/// <summary>
				/// Keys are lowercase because CredentialActionsHandler lowercases credentialAction
				/// before lookup, so "Add" and "ADD" both reach AddCredential.
				/// </summary>
				private void RegisterCredentialHandlers()
				{
					this._credentialActions["add"] = AddCredential;
					this._credentialActions["clear"] = ClearCredential;
				}

				/// <summary>
				/// Stores the credential token for the given tenant through Authentication. It
				/// always reports success, so a failure can only surface as an exception, which the
				/// dispatcher answers with a 500.
				/// </summary>
				internal static bool AddCredential(Parameters p)
				{
					Authentication.UpdateCredential(p.tenantId, p.credentialToken);
					return true;
				}

				/// <summary>
				/// Drops cached credentials via Authentication.ResetCache and always reports
				/// success.
				/// </summary>
				internal static bool ClearCredential(Parameters p)
				{
					Authentication.ResetCache();
					return true;
				}

				/// <summary>
				/// Returned verbatim as the body of every ping response.
				/// </summary>
				private static string _versionId = "DBBA1BB5-3E0C-4A3E-9359-ED3FDC7BFF98";
				/// <summary>
				/// Credential action table keyed by lowercase name, filled by
				/// RegisterCredentialHandlers.
				/// </summary>
				private ConcurrentDictionary<string, CredentialActionDelegate> _credentialActions = new ConcurrentDictionary<string, CredentialActionDelegate>();
        /// <summary>
        /// Top-level table keyed by the "action" argument. This lookup is not lowercased, and a
        /// string-keyed ConcurrentDictionary compares ordinally, so "Ping" does not match "ping".
        /// </summary>
        private ConcurrentDictionary<string, QueryActionDelegate> _datalakeActions = new ConcurrentDictionary<string, QueryActionDelegate>();
        /// <summary>
        /// Listener wrapper created in the constructor and disposed by CleanUp, either through
        /// Dispose or from ExitHandler.
        /// </summary>
        private HttpHandler _httpHandler = null;
        private Boolean disposedValue = false; // To detect redundant calls
        /// <summary>
        /// Metadata action table keyed by lowercase catalog operation name; filled by
        /// RegisterMetadataHandlers.
        /// </summary>
        private ConcurrentDictionary<string, QueryActionDelegate> _metaDataQueryActions = new ConcurrentDictionary<string, QueryActionDelegate>();
        /// <summary>
        /// Storage action table keyed by lowercase storage operation name; filled by
        /// RegisterStorageHandlers.
        /// </summary>
        private ConcurrentDictionary<string, QueryActionDelegate> _storageActions = new ConcurrentDictionary<string, QueryActionDelegate>();

        /// <summary>
        /// Transfer progress per track id, shared across all instances because it is static.
        /// DownloadRange and UploadRange write "Not Started", Copy overwrites it with a percentage
        /// as regions finish, and the handler ends with "succeeded" or "failed". CheckStatus reads
        /// it, and no shown code removes entries.
        /// </summary>
        private static ConcurrentDictionary<string, StatusExtension> _statusList = new ConcurrentDictionary<string, StatusExtension>();

        /// <summary>
        /// Cache of ListPath results. Item1 of the key identifies account, storage and path. Item2
        /// identifies the page by list size and continuation marker, so each page of a folder is
        /// cached separately. ResetCache clears it.
        /// </summary>
        private static ConcurrentDictionary<Tuple<string, string>, List<StorageExtension>> _cachedList = new ConcurrentDictionary<Tuple<string, string>, List<StorageExtension>>();


        #endregion

        #region constructor / destructor

        /// <summary>
        /// Sets the static session id used by Utils, then creates the listener under the
        /// "/DataLake" prefix and fills the top-level, metadata, storage and credential tables.
        /// </summary>
        public DatalakeLocalHost(string uri, string sessionId)
        {
            Utils.s_sessionId = sessionId;

            _httpHandler = new HttpHandler(uri, "/DataLake");

            _datalakeActions["job"] = JobActionsHandler;
            _datalakeActions["storage"] = StorageActionsHandler;
            _datalakeActions["listAccounts"] = ListAccountsActionHandler;
						_datalakeActions["listAccountsWithFake"] = ListAccountsWithFakeLoadingActionHandler;
            _datalakeActions["listAccountsFromSub"] = ListAccountsFromSubActionHandler;
            _datalakeActions["metadata"] = MetadataActionsHandler;
						_datalakeActions["credential"] = CredentialActionsHandler;
            _datalakeActions["ping"] = PingHandler;
            _datalakeActions["exit"] = ExitHandler;
            _datalakeActions["setupUserNameAndACLPath"] = SetupUserNameAndACLPathHandler;

            // Registered under an empty suffix; the suffix is never used further, and dispatch
            // relies only on the "action" argument in the body.
            _httpHandler.RegisterHandler(string.Empty, DataLakeActionHandler);

            RegisterMetadataHandlers();
            RegisterStorageHandlers();
						RegisterCredentialHandlers();
        }

        /// <summary>
        /// Entry point for every request: routes through the POST argument parser into the
        /// top-level action table.
        /// </summary>
        private bool DataLakeActionHandler(string suffix, HttpListenerContext context, out string errorMessage)
        {
            return POSTCommandLineHandler(suffix, _datalakeActions, context, out errorMessage);
        }

        /// <summary>
        /// The suffix is ignored; the request is dispatched purely on the "action" argument found
        /// in the POST body.
        /// </summary>
        private bool POSTCommandLineHandler(string suffix, ConcurrentDictionary<string, QueryActionDelegate> queryActions, HttpListenerContext context, out string errorMessage)
        {
            return CommandRequstTextualResponseHandlerInternal("action", queryActions, CheckPostRequestAndGetArguments, context, out errorMessage);
        }

        /// <summary>
        /// Rejects anything but a POST with a body. A GET, or a POST with no body, gets this
        /// message back as a 400 from the dispatcher.
        /// </summary>
        private string CheckPostRequestAndGetArguments(HttpListenerRequest request, out NameValueCollection args)
        {
                if (request.HttpMethod != "POST" || !request.HasEntityBody)
                {
                    args = null;
                    return "POST with Body contains the command argument list format is expected";
                }

                return GetArgumentsFromCommandlineBody(request, out args);
        }

        /// <summary>
        /// Reads the body as text and hands it to Utils.GetArgumentsFromCommandline, which fills
        /// args. A non-null return is an error message that stops dispatch.
        /// </summary>
        private string GetArgumentsFromCommandlineBody(HttpListenerRequest request, out NameValueCollection args)
        {
            var input = HttpHandler.GetTextualRequestBody(request);

            var errorMessage = Utils.GetArgumentsFromCommandline(input, out args);

            return errorMessage;
        }

        /// <summary>
        /// Central dispatcher. It parses arguments with getArgumentFunc, builds Parameters, applies
        /// userName and aclPath if both are given, then looks up the action in queryActions and
        /// runs it. The finally block writes at most one response, and only when there is text to
        /// send. A handler that wrote its own response returns a null response and is left alone.
        /// Bad arguments or an unknown action give 400, and an exception anywhere gives 500 with
        /// "Error : " plus the message.
        /// </summary>
        private bool CommandRequstTextualResponseHandlerInternal(string actionArgName, ConcurrentDictionary<string, QueryActionDelegate> queryActions, CheckRequestAndGetArgumentsDelegate getArgumentFunc, HttpListenerContext context, out string errorMessage)
        {
            // A null name falls back to "action", the only name the callers here pass.
            if (actionArgName == null)
                actionArgName = "action";

            var request = context.Request;

            // Overwritten on every path that writes a response: by the handler's out-value, by 400
            // on bad input or by 500 on an exception.
            var statusCode = (int)HttpStatusCode.OK;

            string response = null;
            errorMessage = null;

            try
            {
                NameValueCollection args;
                // A non-null message means the request shape or its argument text was rejected;
                // the finally block sends it as a 400.
                errorMessage = getArgumentFunc(request, out args);
                if (errorMessage != null)
                {
                    statusCode = (int)HttpStatusCode.BadRequest;
                    return false;
                }
                // p is used both to set up authentication and as the handler input, so it is built
                // before the action lookup.
                Parameters p = Parameters.Parse(args);
                // Setting the user name and command-line path here lets any action, not only
                // setupUserNameAndACLPath, carry them. Both must be non-empty or nothing changes.
                if (p != null && !string.IsNullOrEmpty(p.userName) && !string.IsNullOrEmpty(p.aclPath))
                {
                    Authentication.SetupUserNameAndAzureCmdLinePath(p.userName, p.aclPath);
                }
                // A missing action argument falls through to "Invalid command" with 400, as does
                // an action name that is not in the table.
                if (args[actionArgName] != null)
                {
                    if (queryActions.ContainsKey(args[actionArgName]))
                    {
                        // reset again as p is used in the following command
                        if (!string.IsNullOrEmpty(p.userName) && !string.IsNullOrEmpty(p.aclPath))
                        {
                            Authentication.SetupUserNameAndAzureCmdLinePath(p.userName, p.aclPath);
                        }
                        // On failure the handler's response text becomes the error message, sent
                        // by the finally block with the handler's status. On success a non-null
                        // response is sent as the body, while a null one means the handler already
                        // wrote it.
                        if (!queryActions[args[actionArgName]](p, context, out response, out statusCode))
                        {
                            errorMessage = response;
                            return false;
                        }
                        return true;
                    }
                }
                errorMessage = "Invalid command";
                statusCode = (int)HttpStatusCode.BadRequest;

                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside a handler such as ToLower on a null
                // jobAction, becomes a 500 carrying the exception message.
                errorMessage = "Error : " + ex.Message;
                statusCode = (int)HttpStatusCode.InternalServerError;
                return false;
            }
            finally
            {
                if (errorMessage != null || response != null) // in case Create response fails... do not overwrite error code...
                {
                    // Errors while writing are swallowed, so a failed write never replaces the
                    // result this method has already decided to return.
                    try { HttpHandler.CreateTextualResponse(context.Response, statusCode, errorMessage == null ? response : errorMessage); } catch { }
                }
            }
        }

				/// <summary>
				/// Disposes the listener. Called from Dispose and, without going through it, from
				/// ExitHandler just before the process exits.
				/// </summary>
				private void CleanUp()
				{
					this._httpHandler.Dispose();
				}

        // IDisposable
        protected virtual void Dispose(Boolean disposing)
        {
            // disposedValue makes a second Dispose do nothing; the listener is only released when
            // disposing is true, that is, from Dispose().
            if (!disposedValue)
            {
                if (disposing)
                {
                    CleanUp();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(Boolean disposing) above.
            Dispose(true);
        }

        #endregion

        #region Ping / Setuptoken / Exit Handlers

        /// <summary>
        /// Requires both userName and aclPath, else 400. After applying them it clears the job,
        /// account and path-listing caches, so nothing cached before the change is served
        /// afterwards. It then calls Accounts.GetAccountList with forceRefresh false and discards
        /// the result, so the account list is loaded again before the empty 200 is sent.
        /// </summary>
        private bool SetupUserNameAndACLPathHandler(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            response = "";
            statusCode = (int)HttpStatusCode.OK;

            if (string.IsNullOrEmpty(query.userName) || string.IsNullOrEmpty(query.aclPath))
            {
                response = "Missing userName or aclPath";
                statusCode = (int)HttpStatusCode.BadRequest;
                return false;
            }

            Authentication.SetupUserNameAndAzureCmdLinePath(query.userName, query.aclPath);

            Job.ResetCache();
            Accounts.ResetCache();
            ResetCache();

            Accounts.GetAccountList(false, query.workingFolder);

            return true;
        }

        /// <summary>
        /// Always succeeds with _versionId as the body; the dispatcher writes it because the
        /// response is non-null.
        /// </summary>
        private bool PingHandler(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            response = _versionId;  
            statusCode = (int)HttpStatusCode.OK;

            return true;
        }

        /// <summary>
        /// Returns success with an empty body at once and leaves the shutdown to a background task.
        /// The first 10 ms delay gives the dispatcher time to write the 200 before CleanUp disposes
        /// the listener. Environment.Exit(0) then ends the whole process, not just this host.
        /// </summary>
        private bool ExitHandler(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            response = "";
            statusCode = (int)HttpStatusCode.OK;
            Task.Run(async () =>
                    {
                        // Wait for the response to return
                        await Task.Delay(10);
                        CleanUp();
                        await Task.Delay(10);

                        Environment.Exit(0);
                    });

            return true;
        }

        #endregion

        #region Job related commands handler

        /// <summary>
        /// Dispatches on jobAction case-insensitively via ToLower; each branch delegates to the Job
        /// class with the same out-values. An unknown value gives 400 naming the value. A null
        /// jobAction throws on ToLower, and the dispatcher answers 500.
        /// </summary>
        private bool JobActionsHandler(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            var jobAction = query.jobAction;

            switch (jobAction.ToLower())
            {
                case "submit":
                    return Job.Submit(query, context, out response, out statusCode);
                case "submitcontent":
                    return Job.SubmitContent(query, context, out response, out statusCode);                
                case "compile":
                    return Job.Compile(query, context, out response, out statusCode);
                case "list":
                    return Job.List(query, context, out response, out statusCode);
                case "getjobinfo":
                    return Job.GetJobInfo(query, context, out response, out statusCode);
                case "registerassembly":
                    return Job.RegisterAssembly(query, context, out response, out statusCode);
                default:
                    response = @"Unsupported jobAction : " + jobAction;
                    statusCode = (int)HttpStatusCode.BadRequest;
                    return false;
            }
        }

        #endregion 

        #region Metadata handler

        /// <summary>
        /// Lowercases metadataAction so that "ListTables" reaches the "listtables" entry. A null or
        /// unknown action gives 400 with the action name appended.
        /// </summary>
        private bool MetadataActionsHandler(Parameters args, HttpListenerContext context, out string response, out int statusCode)
        {
            if (args.metadataAction != null && _metaDataQueryActions.ContainsKey(args.metadataAction.ToLower()))
                return _metaDataQueryActions[args.metadataAction.ToLower()](args, context, out response, out statusCode);

            response = "Invalid request: invalid metadata action " + args.metadataAction;
            statusCode = (int)HttpStatusCode.BadRequest;
            return false;
        }

        /// <summary>
        /// Sets an empty 200 response before calling the credential action, so on success the
        /// dispatcher writes that empty body.
        /// </summary>
        private bool CredentialActionsHandler(Parameters args, HttpListenerContext context, out string response, out int statusCode)
        {
            if (args.credentialAction != null && _credentialActions.ContainsKey(args.credentialAction.ToLower()))
            {
              response = "";
              statusCode = (int)HttpStatusCode.OK;
              return _credentialActions[args.credentialAction.ToLower()](args);
            }
            response = "Invalid request: invalid credential action" + args.credentialAction;
            statusCode = (int)HttpStatusCode.BadRequest;
            return false;
        }

				/// <summary>
				/// Same lowercase lookup as the metadata table. The chosen storage handler writes
				/// its own response on success and returns its error text otherwise.
				/// </summary>
				private bool StorageActionsHandler(Parameters args, HttpListenerContext context, out string response, out int statusCode)
        {
            var action = args.storageAction;
            if (action != null && _storageActions.ContainsKey(action.ToLower()))
            {
              return _storageActions[action.ToLower()](args, context, out response, out statusCode);
            }
            response = "Invalid request: invalid storage action " + args.storageAction;
            statusCode = (int)HttpStatusCode.BadRequest;
            return false;
        }

        #endregion

        #region List Accounts

        /// <summary>
        /// Lists account names via Accounts.GetAccountList and returns them as a JSON array of
        /// strings through GenericListAccountsActionHandler.
        /// </summary>
        private bool ListAccountsActionHandler(Parameters query, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            return GenericListAccountsActionHandler(query, context,
                (p) =>
                {
                    var accountNames = new List<string>();

                    // forceRefresh is true only when the argument equals "true" ignoring case:
                    // "TRUE" refreshes, while null, empty or "yes" do not.
                    var accountsList = Accounts.GetAccountList(
                        string.IsNullOrEmpty(p.forceRefresh) ? false : p.forceRefresh.Equals("true",System.StringComparison.CurrentCultureIgnoreCase) ? true : false,
                        p.workingFolder);

                    foreach (var account in accountsList)
                    {
                        accountNames.Add(account.account.Name);
                    }
                    return accountNames;
                }, out errorMessage, out statusCode);
        }

        private bool ListAccountsWithFakeLoadingActionHandler(Parameters query, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            return GenericListAccountsActionHandler(query, context,
                (p) =>
                {
                    var accountNames = new List<string>();

                    bool isLoading;
                    // The account list may still be loading. While it is, the reply is the
                    // single-element array ["Loading"] rather than a partial list of names.
                    var accountsList = Accounts.GetAccountListFromExplorer(p.workingFolder, out isLoading);
										if (isLoading)
										{
											accountNames.Add("Loading");
										}
    								else
										{
	                    foreach (var account in accountsList)
                      {
                        accountNames.Add(account.account.Name);
                      }
										}
                    return accountNames;
                }, out errorMessage, out statusCode);
        }

        /// <summary>
        /// Lists the accounts of one subscription, scoped by tenantId and subscriptionId, and
        /// returns their names as JSON.
        /// </summary>
        private bool ListAccountsFromSubActionHandler(Parameters query, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            return GenericListAccountsActionHandler(query, context,
                (p) =>
                {
                    var accountNames = new List<string>();

                    var accountsList = Accounts.DoListAccountsFromSub(p.workingFolder, p.tenantId, p.subscriptionId);

                    foreach (var account in accountsList)
                    {
                        accountNames.Add(account.account.Name);
                    }

                    return accountNames;
                }, out errorMessage, out statusCode);
        }

        /// <summary>
        /// Shared wrapper for the three account listings. It runs getAccountNames, serializes the
        /// names to JSON and writes them with 200, so on success errorMessage stays null and the
        /// dispatcher writes nothing more. An AggregateException from a blocked-on task is
        /// flattened by Utils.GetAggregatedExceptionMessage. Any exception becomes a 400 with its
        /// message, which the dispatcher sends.
        /// </summary>
        private bool GenericListAccountsActionHandler(Parameters p, HttpListenerContext context, Func<Parameters, List<string>> getAccountNames, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var accounts = getAccountNames(p);

                response = Newtonsoft.Json.JsonConvert.SerializeObject(accounts);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        #endregion

        #region Register Medata handlers

        private void RegisterMetadataHandlers()
        {
            _metaDataQueryActions["getdatabase"] = GetDatabase;
            _metaDataQueryActions["getschema"] = GetSchema;
            _metaDataQueryActions["getassembly"] = GetAssembly;
            _metaDataQueryActions["getcredential"] = GetCredential;
            _metaDataQueryActions["getexternaldatasource"] = GetExternalDataSource;
            _metaDataQueryActions["gettable"] = GetTable;
            _metaDataQueryActions["gettablevaluedfunction"] = GetTableValuedFunction;
            _metaDataQueryActions["getprocedure"] = GetProcedure;
            _metaDataQueryActions["getview"] = GetView;
            _metaDataQueryActions["gettabletype"] = GetTableType;
            _metaDataQueryActions["gettablepartition"] = GetTablePartition;
            _metaDataQueryActions["gettablestatistic"] = GetTableStatistic;

            _metaDataQueryActions["listdatabases"] = ListDatabases;
            _metaDataQueryActions["listschemas"] = ListSchemas;
            _metaDataQueryActions["listassemblies"] = ListClrAssemblies;
            _metaDataQueryActions["listcredentials"] = ListCredentials;
            _metaDataQueryActions["listexternaldatasources"] = ListExternalDataSources;
            _metaDataQueryActions["listtables"] = ListTables;
            _metaDataQueryActions["listtablevaluedfunctions"] = ListTableValuedFunctions;
            _metaDataQueryActions["listprocedures"] = ListProcedures;
            _metaDataQueryActions["listviews"] = ListViews;
            _metaDataQueryActions["listtabletypes"] = ListTableTypes; 
            _metaDataQueryActions["listtypes"] = ListTypes;
            _metaDataQueryActions["listtablepartitions"] = ListTablePartitions; 
            _metaDataQueryActions["listtablestatistics"] = ListTableStatistics;
        }

        #endregion 

        #region Metadata (catalog list) commands handler

        /// <summary>
        /// Builds a catalog client from the tenant's token, passing "azuredatalakeanalytics.net" as
        /// the service domain, and tags it with the shared user-agent prefix. The callers in this
        /// class dispose it with using.
        /// </summary>
        public static DataLakeAnalyticsCatalogManagementClient GetCatalogClient(string tenantId)
        {
            string tokenString = Authentication.GetCredentials(tenantId);
            var credential = new Microsoft.Rest.TokenCredentials(tokenString);
            var client = new DataLakeAnalyticsCatalogManagementClient(credential, "", "azuredatalakeanalytics.net");
            client.SetUserAgent(Utils.UserAgentPrefix);

            return client;
        }

        /// <summary>
        /// Builds AccountInformation from the request and lets Accounts.UpdateAccountInformation
        /// adjust it before its tenantId is used to get the token.
        /// </summary>
        private static DataLakeAnalyticsCatalogManagementClient GetCatalogClient(Parameters query)
        {
            var account = new AccountInformation(query);
            Accounts.UpdateAccountInformation(account);
            var client = GetCatalogClient(account.tenantId);

            return client;
        }

        /// <summary>
        /// Reads every page of a catalog listing. opFunc fetches the first page from the query, and
        /// opNextFunc follows NextPageLink until the link is empty or a page is not 200. All items
        /// collected are returned as one JSON array with 200. Blocking on .Result wraps service
        /// errors in AggregateException, which becomes a 400 with the flattened message.
        /// </summary>
        private bool ListCatalogItems<T>(Parameters query, HttpListenerContext context, out string errorMessage, out int statusCode,
            Func<DataLakeAnalyticsCatalogManagementClient, Parameters, Task<AzureOperationResponse<IPage<T>>>> opFunc,
            Func<DataLakeAnalyticsCatalogManagementClient, string, Task<AzureOperationResponse<IPage<T>>>> opNextFunc)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                List<T> items = new List<T>();

                // The client is disposed when the block ends, after all pages have been read and
                // the response written.
                using (var client = GetCatalogClient(query))
                {
                    var result = opFunc(client, query).Result;
                    if (result.Response.StatusCode == HttpStatusCode.OK)
                    {
                        items.AddRange(result.Body);

                        // Example: three pages of 100 items give 300 items. If the second page is
                        // not 200, only the first 100 are returned, still with 200.
                        while (!string.IsNullOrEmpty(result.Body.NextPageLink))
                        {
                            result = opNextFunc(client, result.Body.NextPageLink).Result;
                            if (result.Response.StatusCode == HttpStatusCode.OK)
                            {
                                items.AddRange(result.Body);
                            }
                            else
                                break;
                        }

                        response = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                        HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
                    }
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Fetches a single catalog object and passes the service's status through. On 200 the body
        /// is serialized to JSON. Otherwise the response is written with that status and no body,
        /// and the method returns false with a null error message, so the dispatcher does not write
        /// again.
        /// </summary>
        private bool GetCatalogItems<T>(Parameters query, HttpListenerContext context, out string errorMessage, out int statusCode,
            Func<DataLakeAnalyticsCatalogManagementClient, Parameters, Task<AzureOperationResponse<T>>> opFunc)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                using (var client = GetCatalogClient(query))
                {
                    var result = opFunc(client, query).Result;
                    statusCode = (int)result.Response.StatusCode;
                    if (result.Response.StatusCode == HttpStatusCode.OK)
                    {
                        response = Newtonsoft.Json.JsonConvert.SerializeObject(result.Body);
                    }
                    HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Each List method pairs a first-page call scoped by the query's names with a next-page
        /// call that needs only the link; ListCatalogItems does the paging.
        /// </summary>
        private bool ListDatabases(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListDatabasesWithHttpMessagesAsync(q.accountName); },
                async (client, nextPageLink) => { return await client.Catalog.ListDatabasesNextWithHttpMessagesAsync(nextPageLink); });
        }

        /// <summary>
        /// Table-level listings need account, database, schema and table names.
        /// </summary>
        private bool ListTableStatistics(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTableStatisticsWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTableStatisticsNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListTablePartitions(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTablePartitionsWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTablePartitionsNextWithHttpMessagesAsync(nextPageLink); });
        }

        /// <summary>
        /// Schema-level listings need account, database and schema names.
        /// </summary>
        private bool ListTypes(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTypesWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTypesNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListTableTypes(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTableTypesWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTableTypesNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListViews(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListViewsWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListViewsNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListProcedures(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListProceduresWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListProceduresNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListTableValuedFunctions(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTableValuedFunctionsWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTableValuedFunctionsNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListTables(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListTablesWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); },
                async (client, nextPageLink) => { return await client.Catalog.ListTablesNextWithHttpMessagesAsync(nextPageLink); });
        }

        /// <summary>
        /// Database-level listings need only account and database names.
        /// </summary>
        private bool ListExternalDataSources(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListExternalDataSourcesWithHttpMessagesAsync(q.accountName, q.databaseName); },
                async (client, nextPageLink) => { return await client.Catalog.ListExternalDataSourcesNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListCredentials(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListCredentialsWithHttpMessagesAsync(q.accountName, q.databaseName); },
                async (client, nextPageLink) => { return await client.Catalog.ListCredentialsNextWithHttpMessagesAsync(nextPageLink); });
        }

        /// <summary>
        /// Registered under "listassemblies"; lists the database's assemblies through
        /// ListAssembliesWithHttpMessagesAsync.
        /// </summary>
        private bool ListClrAssemblies(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListAssembliesWithHttpMessagesAsync(q.accountName, q.databaseName); },
                async (client, nextPageLink) => { return await client.Catalog.ListAssembliesNextWithHttpMessagesAsync(nextPageLink); });
        }

        private bool ListSchemas(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return ListCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.ListSchemasWithHttpMessagesAsync(q.accountName, q.databaseName); },
                async (client, nextPageLink) => { return await client.Catalog.ListSchemasNextWithHttpMessagesAsync(nextPageLink); });
        }

        /// <summary>
        /// Each Get method passes one catalog lookup to GetCatalogItems, which forwards a non-200
        /// service answer with an empty body instead of turning it into 400.
        /// </summary>
        private bool GetTableStatistic(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetTableStatisticWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableName, q.statisticsName); });
        }

        private bool GetTablePartition(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetTablePartitionWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableName, q.partitionName); });
        }

        private bool GetTableType(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetTableTypeWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableTypeName); });
        }

        private bool GetView(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetViewWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.viewName); });
        }

        private bool GetProcedure(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetProcedureWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.procedureName); });
        }

        private bool GetTableValuedFunction(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetTableValuedFunctionWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableValuedFunctionName); });
        }

        private bool GetTable(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetTableWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName, q.tableName); });
        }

        private bool GetExternalDataSource(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetExternalDataSourceWithHttpMessagesAsync(q.accountName, q.databaseName, q.externalDataSourceName); });
        }

        private bool GetCredential(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetCredentialWithHttpMessagesAsync(q.accountName, q.databaseName, q.credentialName); });
        }

        private bool GetAssembly(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetAssemblyWithHttpMessagesAsync(q.accountName, q.databaseName, q.assemblyName); });
        }

        private bool GetSchema(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetSchemaWithHttpMessagesAsync(q.accountName, q.databaseName, q.schemaName); });
        }

        /// <summary>
        /// A database lookup needs only the account and database names.
        /// </summary>
        private bool GetDatabase(Parameters query, HttpListenerContext context, out string response, out int statusCode)
        {
            return GetCatalogItems(query, context, out response, out statusCode,
                async (client, q) => { return await client.Catalog.GetDatabaseWithHttpMessagesAsync(q.accountName, q.databaseName); });
        }
        #endregion 

        #region Storage Commands Handler

        /// <summary>
        /// Keys are lowercase because StorageActionsHandler lowercases storageAction. The
        /// "uploadfile" action is handled by UploadRange.
        /// </summary>
        private void RegisterStorageHandlers()
        {
            _storageActions["listpath"] = ListPath;
            _storageActions["getfilestatus"] = GetFileStatus;
            _storageActions["getdefaultstorage"] = GetDefaultStorage;
            _storageActions["liststorages"] = ListStorages;
            _storageActions["listblobcontainers"] = ListBlobContainers;
            _storageActions["getstoragesastoken"] = GetStorageSasToken;
            _storageActions["downloadrange"] = DownloadRange;
            _storageActions["checkstatus"] = CheckStatus;
            _storageActions["uploadfile"] = UploadRange;
            _storageActions["uploadtolocal"] = UploadToLocal;
            _storageActions["deletepath"] = DeletePath;
        }

        /// <summary>
        /// Builds a Data Lake Store file-system client from the tenant's token. The store host is
        /// formed from defaultStorage, so "mystore" gives "mystore.azuredatalakestore.net". The
        /// callers here dispose it with using.
        /// </summary>
        private static DataLakeStoreFileSystemManagementClient GetStorageClient(AccountInformation p, string defaultStorage)
        {
            string tokenString = Authentication.GetCredentials(p.tenantId);
            var credential = new Microsoft.Rest.TokenCredentials(tokenString);
            var client = new DataLakeStoreFileSystemManagementClient(credential, string.Format("{0}.azuredatalakestore.net", defaultStorage), "azuredatalakestore.net", 5);
            client.SetUserAgent(Utils.UserAgentPrefix);

            return client;
        }

        /// <summary>
        /// Returns the account's default store name. This is the value already on accountInfo after
        /// Accounts.UpdateAccountInformation, if non-empty; otherwise it is
        /// DefaultDataLakeStoreAccount from the account fetched through Accounts.GetAccount.
        /// GenerateAccountAndDefaultStorage checks that result for null.
        /// </summary>
        internal static string GetDefaultStorage(AccountInformation accountInfo)
        {
            Accounts.UpdateAccountInformation(accountInfo);
            if (accountInfo.defaultStorage != null && accountInfo.defaultStorage.Length > 0)
            {
                return accountInfo.defaultStorage;
            }

            var account = Accounts.GetAccount(accountInfo.tenantId, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, accountInfo.workingFolder);
            var defaultStorage = account.DefaultDataLakeStoreAccount;

            return defaultStorage;
        }

        /// <summary>
        /// Names of the Data Lake Store accounts linked to the analytics account. Select is
        /// deferred, so the names are produced when the caller enumerates them, as ListStorages
        /// does with ToList.
        /// </summary>
        internal static IEnumerable<string> ListAdlStorageNames(AccountInformation accountInfo)
        {
            Accounts.UpdateAccountInformation(accountInfo);
            var account = Accounts.GetAccount(accountInfo.tenantId, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, accountInfo.workingFolder);
            var storageAccounts = account.DataLakeStoreAccounts;

            return storageAccounts.Select(e => e.Name);
        }

        /// <summary>
        /// Same as ListAdlStorageNames, but for the linked blob storage accounts; ListStorages
        /// chooses it when isBlobStorage is set.
        /// </summary>
        internal static IEnumerable<string> ListWasbStorageAccountNames(AccountInformation accountInfo)
        {
            Accounts.UpdateAccountInformation(accountInfo);
            var account = Accounts.GetAccount(accountInfo.tenantId, accountInfo.subscriptionId, accountInfo.resourceGroupName, accountInfo.accountName, accountInfo.workingFolder);
            var storageAccounts = account.StorageAccounts;

            return storageAccounts.Select(e => e.Name);
        }

        /// <summary>
        /// Collects every container of storageName through the management client, following
        /// NextPageLink until it is empty or a page is not 200, and returns just the names. A
        /// failing later page ends the loop with the names gathered so far.
        /// </summary>
        internal static IList<string> ListBlobContainers(AccountInformation accountInfo, string storageName)
        {
            Accounts.UpdateAccountInformation(accountInfo);

            List<StorageContainer> allContainers = new List<StorageContainer>();
            AzureOperationResponse<IPage<StorageContainer>> containers;
            using (var client = Accounts.GetAnalyticsClient(accountInfo.tenantId, accountInfo.subscriptionId, new Uri(Constants.managementUri)))
            {
                containers = client.StorageAccounts.ListStorageContainersWithHttpMessagesAsync(accountInfo.resourceGroupName, accountInfo.accountName, storageName).Result;
                while (true)
                {
                    if (containers.Response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        allContainers.AddRange(containers.Body);
                        if (!string.IsNullOrEmpty(containers.Body.NextPageLink))
                        {
                            containers = client.StorageAccounts.ListStorageContainersNextWithHttpMessagesAsync(containers.Body.NextPageLink).Result;
                        }
                        else
                            break;
                    }
                    else
                        break;
                }
            }
            IList<string> containerNames = allContainers.Select(s => s.Name).ToList();
            return containerNames;
        }

        /// <summary>
        /// Returns the access token of the first SAS token the service lists for the container. It
        /// returns null when the call is not 200 or the list is empty, and the HTTP handler then
        /// sends JSON null.
        /// </summary>
        internal static string GetSasToken(AccountInformation accountInfo, string storageName, string containerName)
        {
            Accounts.UpdateAccountInformation(accountInfo);
            using (var client = Accounts.GetAnalyticsClient(accountInfo.tenantId, accountInfo.subscriptionId, new Uri(Constants.managementUri)))
            {
                var tokens = client.StorageAccounts.ListSasTokensWithHttpMessagesAsync(accountInfo.resourceGroupName, accountInfo.accountName, storageName, containerName).Result;
                
                if (tokens != null && tokens.Response.StatusCode == System.Net.HttpStatusCode.OK
                 && tokens.Body != null && tokens.Body.ToList().Count > 0)
                {
                    return tokens.Body.FirstOrDefault().AccessToken;
                }

                return null;
            }
        }

        /// <summary>
        /// Every file-system handler starts here. It builds AccountInformation from the request,
        /// resolves the default store and throws if there is none. It then stores the name on
        /// account.defaultStorage, which later file-system calls use as the store name.
        /// </summary>
        private static void GenerateAccountAndDefaultStorage(Parameters p, out AccountInformation account, out string defaultStorage)
        {
            account = new AccountInformation(p);
            Accounts.UpdateAccountInformation(account);

            defaultStorage = GetDefaultStorage(account);

            if (defaultStorage == null)
            {
                throw new Exception(@"Failed to get default storage account for " + account);
            }
            account.defaultStorage = defaultStorage;
        }

				/// <summary>
				/// Local-account upload. It reads the whole local file, clamps the range the same
				/// way as the remote paths, encodes that slice with Utils.ToHexString and posts it
				/// as an uploadRangeEncoded storage command. The status code from Utils.PostCommand
				/// is returned, and its message comes back in returnMessage.
				/// </summary>
				internal static int UploadToLocal(Parameters p, out string returnMessage)
				{
					var bytes = File.ReadAllBytes(p.localPath);
					var length = p.length;
					var offset = p.offset;
					// Example: a 1,000-byte file with offset 200 and length 0 or 5,000 clamps to
					// 800 bytes, while length 300 is kept.
					if (length < 1 || length > bytes.Length - offset)
					{
						length = bytes.Length - offset;
					}

          // reuse the existing parse framework
					var s = Utils.ToHexString(bytes, offset, length);

          var cmd = string.Format("-action storage -storageAction uploadRangeEncoded -Content \"{0}\" -datalakePath \"{1}\" ", s, p.datalakePath);

          // The command is posted to the /VSCode path on the server named by localRunServer.
          var server = string.Format("http://{0}/VSCode", p.localRunServer);
          return Utils.PostCommand(cmd, server, out returnMessage);
				}

				/// <summary>
				/// Clears all cached path listings; SetupUserNameAndACLPathHandler calls it when
				/// the user name and path are set.
				/// </summary>
				public static void ResetCache()
				{
					_cachedList.Clear();
				}

				/// <summary>
				/// HTTP wrapper for the local upload. It writes the local server's status and
				/// message as this response and returns true only when that status is 200.
				/// Exceptions become a 400 with their message.
				/// </summary>
				public static bool UploadToLocal(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
				{
					String response = null;
					errorMessage = null;

					statusCode = (int)HttpStatusCode.OK;
					try
					{
						statusCode = UploadToLocal(p, out response);
						HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
					}
					catch (AggregateException ex)
					{
						errorMessage = Utils.GetAggregatedExceptionMessage(ex);
						statusCode = (int) HttpStatusCode.BadRequest;
					}
					catch (Exception ex)
					{
						errorMessage = ex.Message;
						statusCode = (int) HttpStatusCode.BadRequest;
					}
					return (statusCode == (int) HttpStatusCode.OK);
				}
				/// <summary>
				/// Answers with the default store name as a JSON string; a null name from
				/// GetDefaultStorage is sent as JSON null.
				/// </summary>
				public static bool GetDefaultStorage(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var accountInfo = new AccountInformation(p);
                var defaultStorage = GetDefaultStorage(accountInfo);
                response = Newtonsoft.Json.JsonConvert.SerializeObject(defaultStorage);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns a JSON array of linked store names: blob storage accounts when isBlobStorage is
        /// set, Data Lake Store accounts otherwise.
        /// </summary>
        public static bool ListStorages(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                IList<string> names;

                var accountInfo = new AccountInformation(p);
                if (p.isBlobStorage)
                    names = ListWasbStorageAccountNames(accountInfo).ToList();
                else
                    names = ListAdlStorageNames(accountInfo).ToList();
                response = Newtonsoft.Json.JsonConvert.SerializeObject(names);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }


        /// <summary>
        /// Returns a JSON array of the container names in storageName.
        /// </summary>
        public static bool ListBlobContainers(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var accountInfo = new AccountInformation(p);
                IList<string> names = ListBlobContainers(accountInfo, p.storageName).ToList();

                response = Newtonsoft.Json.JsonConvert.SerializeObject(names);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns the first SAS token for storageName and containerName as a JSON string, or JSON
        /// null when there is none.
        /// </summary>
        public static bool GetStorageSasToken(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                var accountInfo = new AccountInformation(p);
                var token = GetSasToken(accountInfo, p.storageName, p.containerName);
                response = Newtonsoft.Json.JsonConvert.SerializeObject(token);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Progress query. A known trackId returns that entry as JSON. "ALL" returns every entry as
        /// a JSON array sorted by the number before the first comma in each key. Any other id
        /// returns an empty body with 200. A null trackId makes ContainsKey throw, which becomes a
        /// 400.
        /// </summary>
        public static bool CheckStatus(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                if (_statusList.ContainsKey(p.trackId))
                {
                    response = Newtonsoft.Json.JsonConvert.SerializeObject(_statusList[p.trackId]);
                }
                else
                    if (p.trackId == @"ALL")
                {
                    // ToList copies the entries, so sorting works on a separate list while
                    // transfers keep updating the dictionary.
                    List<KeyValuePair<string, StatusExtension>> statusList = _statusList.ToList();
                    try
                    {
                        // Keys are compared by the number before their first comma, so "5,a" sorts
                        // before "12,b" even though a string sort would put it after. If any key
                        // lacks such a prefix, long.Parse throws, the sort is abandoned and the
                        // list is sent in whatever order it was left in.
                        statusList.Sort((a, b) => long.Parse(a.Key.Split(',')[0]) >= long.Parse(b.Key.Split(',')[0]) ? 1 : -1);
                    }
                    catch
                    {
                    }
                    var ret = new List<StatusExtension>();
                    foreach(var s in statusList)
                    {
                        ret.Add(s.Value);
                    }
                    response = Newtonsoft.Json.JsonConvert.SerializeObject(ret);
                }
                else
                {
                    response = "";
                }
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns the FileStatus of datalakePath in the default store as JSON.
        /// </summary>
        public static bool GetFileStatus(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.OK;
            try
            {
                AccountInformation accountInfo;
                string defaultStorage;
                GenerateAccountAndDefaultStorage(p, out accountInfo, out defaultStorage);

                using (var client = GetStorageClient(accountInfo, defaultStorage))
                {
                    var status = client.FileSystem.GetFileStatusWithHttpMessagesAsync(accountInfo.defaultStorage, p.datalakePath).Result.Body.FileStatus;
                    response = Newtonsoft.Json.JsonConvert.SerializeObject(status);
                    HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Downloads a byte range of a store file into localPath. It records "Not Started" for
        /// trackId and reads the remote file length to clamp the range. It then hands Copy four
        /// steps: create the pre-sized local file, open each remote region, write each region at
        /// its offset, and nothing afterwards. The final status is "succeeded" or "failed", and the
        /// body on success is "200".
        /// </summary>
        public static bool DownloadRange(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string defaultStorage = string.Empty;
            string response = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                AccountInformation accountInfo;
                GenerateAccountAndDefaultStorage(p, out accountInfo, out defaultStorage);
                // Recorded before the copy so CheckStatus can see the task from the start. Copy
                // also reads the task text from this entry when it posts percentages.
                _statusList[p.trackId] = new StatusExtension(string.Format(@"Download from {0}", p.datalakePath), @"Not Started", p.accountName, defaultStorage);

                using (var client = GetStorageClient(accountInfo, defaultStorage))
                {
                    long length = p.length;
                    long offset = p.offset;
                    var fileLength = client.FileSystem.GetFileStatusWithHttpMessagesAsync(accountInfo.defaultStorage, p.datalakePath).Result.Body.FileStatus.Length.Value;
                    // Example: a 10,000,000-byte file with offset 4,000,000 and length 0 downloads
                    // 6,000,000 bytes. A length larger than the remainder is cut down to it.
                    if (length < 1 || length > fileLength - offset)
                    {
                        length = fileLength - offset;
                    }

                    Copy(client, accountInfo, offset, length, p.trackId, 
                        () =>
                        {
                            // Prepare runs once before any region, so an existing file without
                            // replaceIfExists stops the download before anything is fetched.
                            if (!p.replaceIfExists && File.Exists(p.localPath))
                            {
                                throw new Exception(p.localPath + " already exists and overwrite is false.");
                            }
                            var fileStream = File.Create(p.localPath);
                            // Pre-sizing the file to the range length lets each parallel region
                            // write at its own offset.
                            fileStream.SetLength(length);
                            fileStream.Close();
                        },
                        (Region region) => 
                        {
                            // Opens only this region's bytes on the remote side: region.Length
                            // bytes starting at region.SourceOffset.
                            var result = client.FileSystem.OpenWithHttpMessagesAsync(accountInfo.defaultStorage, p.datalakePath, region.Length, region.SourceOffset).Result;
                            if (result.Response.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception(result.Response.ReasonPhrase);
                            }
                            return result.Body; 
                        },

                        (Stream sourceStream, Region region) =>
                        {

                            // Every region opens its own write handle, and FileShare.ReadWrite
                            // lets the parallel copies hold the same file open at once.
                            using (var targetStream = new FileStream(p.localPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                            {
                                targetStream.Seek(region.DestinationOffset, SeekOrigin.Begin);
                                if (length > 0)
                                {
                                    // Copies in 100,000-byte chunks. CopiedLength grows by each
                                    // chunk, so Copy can check that the full region arrived.
                                    var buffer = new byte[100000];
                                    int readLength = FillBuffer(sourceStream, buffer);
                                    while (readLength > 0)
                                    {
                                        targetStream.Write(buffer, 0, readLength);
                                        region.CopiedLength += readLength;

                                        readLength = FillBuffer(sourceStream, buffer);
                                    };
                                }
                            }
                        },
                        (List<Region> regions) => { });
                }
                // statusCode is still 200 here, so the body is the text "200".
                response = statusCode.ToString();
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            // Runs after both success and failure, replacing any percentage Copy wrote with the
            // final outcome.
            _statusList[p.trackId] = new StatusExtension(string.Format(@"Download from {0}", p.datalakePath), statusCode == (int)HttpStatusCode.OK ? "succeeded" : "failed", p.accountName, defaultStorage);
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// The return value is used as parameter of CheckStatus().
        /// </summary>
        internal static string UploadRange(Parameters p)
        {
            // Uploads a range of localPath to datalakePath in the default store. The destination
            // is created first, overwriting an existing file only with replaceIfExists. Each
            // region is then written to its own temporary file, and the pieces are concatenated
            // into the destination in region order.
            AccountInformation accountInfo;

            // The local file length is read before anything remote is created, so a missing local
            // file fails before any remote call.
            var info = new System.IO.FileInfo(p.localPath);
            var fileLength = info.Length;
            string defaultStorage;
            GenerateAccountAndDefaultStorage(p, out accountInfo, out defaultStorage);

            using (var client = GetStorageClient(accountInfo, defaultStorage))
            {
                long length = p.length;
                long offset = p.offset;
                // Same clamping as downloads: a length below 1 or past the end means everything up
                // to the end of the file.
                if (length < 1 || length > fileLength - offset)
                {
                    length = fileLength - offset;
                }

                // One GUID per upload keeps the temporary piece names of concurrent uploads to the
                // same path apart.
                string currentGuid = Guid.NewGuid().ToString();
                Copy(client, accountInfo, offset, length, p.trackId,
                    () =>
                    {
                        // Anything but 201 Created aborts the upload before any region is sent.
                        var resp = client.FileSystem.CreateWithHttpMessagesAsync(accountInfo.defaultStorage, p.datalakePath, null, p.replaceIfExists).Result.Response;
                        if (resp.StatusCode != System.Net.HttpStatusCode.Created)
                        {
                            throw new Exception(string.Format(@"Failed to create destination file in path {0} due to {1} ", p.datalakePath, resp.ReasonPhrase));
                        }
                    },

                    (Region region) =>
                    {
                        // Each attempt reads its region fresh from disk into memory, so a retry in
                        // Copy resends the same bytes.
                        MemoryStream memoryStream = new MemoryStream();
                        using (var sourceStream = new FileStream(p.localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            sourceStream.Seek(region.SourceOffset, SeekOrigin.Begin);
                            if (region.Length > 0)
                            {
                                // The buffer is exactly region.Length bytes, and FillBuffer stops
                                // early only at the end of the file.
                                var buffer = new byte[region.Length];
                                int readLength = FillBuffer(sourceStream, buffer);
                                memoryStream.Write(buffer, 0, readLength);

                            };
                        }
                        memoryStream.Position = 0;
                        return memoryStream;
                    },

                    (Stream sourceStream, Region region) =>
                    {
                        // Example: datalakePath "/out/a.csv", GUID g and a region at destination
                        // offset 2097152 give the piece "/out/a.csvg2097152".
                        string tmpLocation = p.datalakePath + currentGuid + region.DestinationOffset;
                        // Pieces are always created with overwrite true, so a retried region
                        // replaces its earlier partial piece.
                        var resp = client.FileSystem.CreateWithHttpMessagesAsync(accountInfo.defaultStorage, tmpLocation, null, true).Result.Response;
                        if (resp.StatusCode != System.Net.HttpStatusCode.Created)
                        {
                            throw new Exception(string.Format(@"Failed to create destination file in path {0} due to {1} ", tmpLocation, resp.ReasonPhrase));
                        }

                        var result = client.FileSystem.AppendWithHttpMessagesAsync(accountInfo.defaultStorage, tmpLocation, sourceStream).Result;
                        if (result.Response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new Exception(result.Response.ReasonPhrase);
                        }
                        // A successful append is taken as the whole region arriving, so
                        // CopiedLength is set to the full length for Copy's check.
                        region.CopiedLength = region.Length;
                    },

                    (List<Region> regions) =>
                    {
                        // Runs only when every region has finished. The sources list follows the
                        // order of regions, which sets the order of the bytes in the concatenated
                        // file.
                        List<string> sources = new List<string>();
                        foreach (Region r in regions)
                        {
                            sources.Add(p.datalakePath + currentGuid + r.DestinationOffset);
                        }
                        // Example body: "sources=/out/a.csvg0,/out/a.csvg2097152".
                        string mergeStr = string.Format("sources={0}",String.Join(",",sources));
                        using (var mergeStream = new MemoryStream(Encoding.UTF8.GetBytes(mergeStr)))
                        {
                            var resp = client.FileSystem.MsConcatWithHttpMessagesAsync(accountInfo.defaultStorage, p.datalakePath, mergeStream).Result.Response;
                            if (resp.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception(resp.ReasonPhrase);
                            }
                        }
                    }

                    );
            }
            // The returned store name is recorded with the final status by the HTTP wrapper.
            return defaultStorage;
        }

        /// <summary>
        /// HTTP wrapper for uploads. Accounts equal to Constants.localAccount go through
        /// UploadToLocal, which writes its own response and sets the status; others go through
        /// UploadRange and answer "200". The final status record uses the resolved default store,
        /// which stays null on the local path or when resolution failed.
        /// </summary>
        public static bool UploadRange(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string defaultStorage = null;
            string response = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                // The "Not Started" record uses the requested storageName, since the default store
                // has not been resolved yet.
                _statusList[p.trackId] = new StatusExtension(string.Format(@"Upload to {0}", p.datalakePath), @"Not Started", p.accountName, p.storageName);
                if (p.accountName.Equals(Constants.localAccount))
                {
                  UploadToLocal(p, context, out errorMessage, out statusCode);
                }
                else
                {
                    defaultStorage = UploadRange(p);

                    response = statusCode.ToString();

                    HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            _statusList[p.trackId] = new StatusExtension(string.Format(@"Upload to {0}", p.datalakePath), statusCode == (int)HttpStatusCode.OK ? "succeeded" : "failed", p.accountName, defaultStorage);
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Parallel range copier used by uploads and downloads. Prepare runs once, the range is
        /// split into regions, and up to 8 regions run at a time. Each region gets up to
        /// Constants.retryMax + 1 attempts to open a source stream and copy it. Post runs only when
        /// every region finished; otherwise Copy throws "the remote path is not a file path" when
        /// none finished and "network issue." when some did.
        /// </summary>
        private static void Copy(DataLakeStoreFileSystemManagementClient client, AccountInformation account, 
            long offset, long length, string trackId,
            Action Prepare, 
            Func<Region, Stream> GenerateSourceStream, 
            Action<Stream, Region> DoCopy,
            Action<List<Region>> Post
            )
        {
            Prepare();

            var totalRegion = new Region(offset, length, 0);
            // Split is given 1024 * 1024 * 2 = 2,097,152 bytes as the block size, and each
            // resulting region is copied and retried on its own.
            var blockSize = 1024 * 1024 * 2;
            var regions = totalRegion.Split(blockSize).ToList();

            var options = new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = 8 };
            Parallel.ForEach(regions, options, (Region region) => 
            {
                // i runs from 0 to retryMax inclusive, so retryMax = 3 allows 4 attempts. A failed
                // attempt is logged, waits 100 ms and retries the whole region.
                for (int i = 0; i <= Constants.retryMax; ++i)
                {
                    try
                    {
                        using (var sourceStream = GenerateSourceStream(region))
                        {
                            DoCopy(sourceStream, region);
                        }
                        // A short copy counts as a failure; CopiedLength is reset so the next
                        // attempt starts counting from zero.
                        if (region.CopiedLength != region.Length)
                        {
                            region.CopiedLength = 0;
                            throw new Exception(String.Format(@"The region is not fully upload/downloaded, request length {0}, uploaded/downloaded length {1}", region.Length, region.CopiedLength));
                        }
                        region.Finished = true;
                            // Progress is the share of finished regions scaled to 99, so it tops
                            // out at 99% until the final status replaces it. For example, 4 of 10
                            // regions gives 4 * 99 / 10 = 39 by integer division, and all 10 give
                            // 99.
                            var fn = 0;
                            foreach (Region r in regions)
                            {
                                if (r.Finished)
                                {
                                    fn++;
                                }
                            }
                            _statusList[trackId] = new StatusExtension(_statusList[trackId].task, @"" + (fn * 99 / regions.Count) + @"%", account.accountName, account.defaultStorage);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(ex);
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                }
            });
            // Regions that used up all their attempts stay unfinished and are left out of this
            // count.
            int totalSuccess = 0;
            foreach (Region region in regions)
            {
                if (region.Finished)
                {
                    totalSuccess++;
                }
            }
            if (totalSuccess == 0)
            {
                throw new Exception(@"the remote path is not a file path");
            }
            if (totalSuccess < regions.Count)
            {
                throw new Exception(@"network issue.");
            }

            Post(regions);
        }

        /// <summary>
        /// Reads until the buffer is full or the stream returns 0, because a single Read may return
        /// fewer bytes than asked. Example: a 100,000-byte buffer over a stream yielding 40,000
        /// then 60,000 bytes returns 100,000. At end of data it returns what it got, possibly 0.
        /// </summary>
        private static int FillBuffer(Stream stream, byte[] buffer)
        {
            int totalBytesRead = 0;
            int bytesRead = 0;

            bytesRead = stream.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead);
            totalBytesRead += bytesRead;
            while (bytesRead > 0 && totalBytesRead < buffer.Length)
            {
                bytesRead = stream.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead);
                totalBytesRead += bytesRead;
            };

            return totalBytesRead;
        }

        /// <summary>
        /// Lists one page of a store folder as JSON, using _cachedList. When go is "false" and the
        /// page is cached, the cached page is returned without calling the service. Otherwise a
        /// first-page request, one with no continueBrowse, first evicts every cached page of the
        /// same account, storage and path. The page is then fetched and cached.
        /// </summary>
        public static bool ListPath(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string defaultStorage = null;
            string response = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            var statusList = new List<StorageExtension>();
            // Example: account "a", storage "s", path "/d", listSize 50 and no continuation give
            // the key ("a-s-/d", "50-"), since a null argument formats as empty.
            var key = new Tuple<string, string>(
                string.Format(@"{0}-{1}-{2}", p.accountName, p.storageName, p.datalakePath),
                string.Format(@"{0}-{1}", p.listSize, p.continueBrowse)
                );
            try
            {
                if (p.go.Equals(@"false") && _cachedList.ContainsKey(key))
                {
                    statusList = _cachedList[key];
                }
                else
                {
                    //remove old key
                    if (p.continueBrowse == null)
                    {
                        // ConcurrentDictionary.Keys returns a snapshot, so removing entries while
                        // looping over it is allowed.
                        foreach(var k in _cachedList.Keys)
                        {
                            if (k.Item1.Equals(string.Format(@"{0}-{1}-{2}", p.accountName, p.storageName, p.datalakePath)))
                            {
                                List<StorageExtension> l = null;
                                if (!_cachedList.TryRemove(k, out l))
                                {
                                    _cachedList.Clear(); // fail safe, if something is wrong, remove ALL to allow all to refresh.
                                }
                            }
                        }
                    }
                    AccountInformation accountInfo;
                    // The store client is built for the resolved default store, and the listing
                    // runs against it.
                    GenerateAccountAndDefaultStorage(p, out accountInfo, out defaultStorage);
                    using (var client = GetStorageClient(accountInfo, defaultStorage))
                    {
                        statusList = List(p, defaultStorage, client);
                    }
                    _cachedList[key] = statusList;
                }
                response = Newtonsoft.Json.JsonConvert.SerializeObject(statusList);
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Fetches one page of up to listSize entries and adds marker entries. "--end--" is added
        /// when fewer than listSize entries came back and "&lt;&lt; more &gt;&gt;" otherwise. On a
        /// first page, one with no continueBrowse, "&lt;&lt; refresh &gt;&gt;" and ".." are added
        /// at the top.
        /// </summary>
        private static List<StorageExtension> List(Parameters p, string defaultStorage, DataLakeStoreFileSystemManagementClient client)
        {
            FileStatuses result;
            // A go value of "refresh" ignores continueBrowse and lists from the start of the
            // folder.
            if (p.go != null && p.go.Equals(@"refresh"))
            {
                result = client.FileSystem.ListFileStatus(defaultStorage, p.datalakePath, p.listSize).FileStatuses;
            }
            else
            {
                result = client.FileSystem.ListFileStatus(defaultStorage, p.datalakePath, p.listSize, p.continueBrowse).FileStatuses;
            }

            var statusList = new List<StorageExtension>();
            string nextListAfter = null;
            string nextListBefore = null;
            foreach (var fs in result.FileStatus)
            {
                statusList.Add(new StorageExtension(fs));
                nextListAfter = fs.PathSuffix;
                if (nextListBefore == null)
                {
                    nextListBefore = fs.PathSuffix;
                }
            }
            // Example: listSize 50 with 50 entries returned adds "<< more >>" even if nothing
            // follows, while 30 entries add "--end--".
            if (result.FileStatus.Count < p.listSize)
            {
                statusList.Add(new StorageExtension(@"--end--"));
            }
            else
            {
                statusList.Add(new StorageExtension(@"<< more >>"));
            }

            if (p.continueBrowse == null) // jump to the root
            {
              statusList.Insert(0, new StorageExtension(@"<< refresh >>"));
              statusList.Insert(1, new StorageExtension(@".."));
            }
            return statusList;
        }

        /// <summary>
        /// Deletes datalakePath, recursively when the path ends in "/", so "/d/" is recursive but
        /// "/d" is not. The client and the call use the requested storageName.
        /// GenerateAccountAndDefaultStorage still runs first and fails the request when no default
        /// store exists.
        /// </summary>
        public static bool DeletePath(Parameters p, HttpListenerContext context, out string errorMessage, out int statusCode)
        {
            string response = null;
            errorMessage = null;
            statusCode = (int)HttpStatusCode.OK;
            try
            {
                AccountInformation accountInfo;
                string defaultStorage;
                GenerateAccountAndDefaultStorage(p, out accountInfo, out defaultStorage);

                using (var client = GetStorageClient(accountInfo, p.storageName))
                {
                    var result = client.FileSystem.DeleteWithHttpMessagesAsync(p.storageName, p.datalakePath, !string.IsNullOrEmpty(p.datalakePath) && p.datalakePath.EndsWith("/")).Result;
                    // Both a non-200 status and a body whose OperationResult is not true count as
                    // failure and give a 400 with the reason phrase.
                    if (result.Response.StatusCode != HttpStatusCode.OK || (result.Body.OperationResult != true))
                    {
                        throw new Exception(result.Response.ReasonPhrase);
                    }
                }
                response = statusCode.ToString();
                HttpHandler.CreateTextualResponse(context.Response, statusCode, response);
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
            return (statusCode == (int)HttpStatusCode.OK);
        }
        #endregion Storage Commands Handler
    }
}
