// Stand-in for DataLakeAnalyticsJobManagementClient of the package
// Microsoft.Azure.Management.DataLake.Analytics, which no registry here serves. Submitted jobs are
// kept in this process's memory under their account. The U-SQL compiler, a server that commands
// other machines, is not rebuilt: Build answers Succeeded, or one diagnostic for a blank script.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;

namespace Microsoft.Azure.Management.DataLake.Analytics
{
    public class DataLakeAnalyticsJobManagementClient : ServiceClient<DataLakeAnalyticsJobManagementClient>
    {
        /// <summary>
        /// userAgent and adlaJobDnsSuffix go unused in this stub.
        /// </summary>
        public DataLakeAnalyticsJobManagementClient(ServiceClientCredentials credentials, string userAgent, string adlaJobDnsSuffix)
        {
            Job = new JobOperations(credentials);
        }

        public JobOperations Job { get; private set; }
    }

    public class JobOperations
    {
        // Account name, lower case, to its jobs in the order they were submitted.
        private static readonly Dictionary<string, List<JobInformation>> s_jobs = new Dictionary<string, List<JobInformation>>();
        private readonly ServiceClientCredentials _credentials;

        internal JobOperations(ServiceClientCredentials credentials)
        {
            _credentials = credentials;
        }

        private List<JobInformation> JobsOf(string accountName)
        {
            var key = ((string)CloudFolder.Account(_credentials, accountName)["name"]).ToLowerInvariant();
            List<JobInformation> jobs;
            if (!s_jobs.TryGetValue(key, out jobs))
            {
                jobs = s_jobs[key] = new List<JobInformation>();
            }
            return jobs;
        }

        /// <summary>
        /// The caller's own parameters object is stored and returned with only JobId set, where the
        /// package returns a new object filled by the service.
        /// </summary>
        public Task<AzureOperationResponse<JobInformation>> CreateWithHttpMessagesAsync(string accountName, Guid jobIdentity, JobInformation parameters)
        {
            return CloudFolder.Answer(() =>
            {
                lock (s_jobs)
                {
                    parameters.JobId = jobIdentity;
                    JobsOf(accountName).Add(parameters);
                    return parameters;
                }
            });
        }

        public Task<AzureOperationResponse<JobInformation>> GetWithHttpMessagesAsync(string accountName, Guid jobIdentity)
        {
            return CloudFolder.Answer(() =>
            {
                lock (s_jobs)
                {
                    var job = JobsOf(accountName).FirstOrDefault(j => j.JobId == jobIdentity);
                    if (job == null)
                    {
                        throw new CloudException(string.Format("Job '{0}' does not exist in account '{1}'.", jobIdentity, accountName));
                    }
                    return job;
                }
            });
        }

        /// <summary>
        /// Newest first, then Skip and Top; Filter, OrderBy and select are not evaluated.
        /// </summary>
        public Task<AzureOperationResponse<IPage<JobInformation>>> ListWithHttpMessagesAsync(string accountName, ODataQuery<JobInformation> odataQuery = null, string select = null)
        {
            return CloudFolder.AnswerPage(() =>
            {
                lock (s_jobs)
                {
                    IEnumerable<JobInformation> jobs = Enumerable.Reverse(JobsOf(accountName)).ToList();
                    if (odataQuery != null && odataQuery.Skip.HasValue)
                    {
                        jobs = jobs.Skip(odataQuery.Skip.Value);
                    }
                    if (odataQuery != null && odataQuery.Top.HasValue)
                    {
                        jobs = jobs.Take(odataQuery.Top.Value);
                    }
                    return jobs;
                }
            });
        }

        /// <summary>
        /// Empty in this stub; the package follows nextPageLink.
        /// </summary>
        public Task<AzureOperationResponse<IPage<JobInformation>>> ListNextWithHttpMessagesAsync(string nextPageLink)
        {
            return CloudFolder.AnswerPage(() => Enumerable.Empty<JobInformation>());
        }

        /// <summary>
        /// Result and Diagnostics are written onto the caller's parameters, which come back as the
        /// answer; the package returns a new object from the service.
        /// </summary>
        public Task<AzureOperationResponse<JobInformation>> BuildWithHttpMessagesAsync(string accountName, JobInformation parameters)
        {
            return CloudFolder.Answer(() =>
            {
                CloudFolder.Account(_credentials, accountName);
                var properties = parameters.Properties as USqlJobProperties;
                if (string.IsNullOrWhiteSpace(parameters.Properties.Script))
                {
                    if (properties != null)
                    {
                        properties.Diagnostics = new List<Diagnostics> { new Diagnostics { Severity = "Error", Message = "The script is empty." } };
                    }
                    parameters.Result = JobResult.Failed;
                }
                else
                {
                    parameters.Result = JobResult.Succeeded;
                }
                return parameters;
            });
        }
    }
}
