// Stand-in for the models of the package Microsoft.Azure.Management.DataLake.Analytics, which no
// registry here serves: only the members that the service uses.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Azure.Management.DataLake.Analytics.Models
{
    /// <summary>
    /// One page that holds every item: NextPageLink is always null.
    /// </summary>
    public class Page<T> : IPage<T>
    {
        private readonly List<T> _items;

        public Page(IEnumerable<T> items)
        {
            _items = new List<T>(items);
        }

        public string NextPageLink { get { return null; } }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DataLakeAnalyticsAccount
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DefaultDataLakeStoreAccount { get; set; }
        public IList<DataLakeStoreAccountInformation> DataLakeStoreAccounts { get; set; }
        public IList<StorageAccountInformation> StorageAccounts { get; set; }
        public int? MaxDegreeOfParallelismPerJob { get; set; }
    }

    public class DataLakeStoreAccountInformation
    {
        public string Name { get; set; }
    }

    public class StorageAccountInformation
    {
        public string Name { get; set; }
    }

    public class StorageContainer
    {
        public string Name { get; set; }
    }

    public class SasTokenInformation
    {
        public string AccessToken { get; set; }
    }

    /// <summary>
    /// Each enum here has only some of the package's values: its JobType also has Hive, its
    /// CompileMode Full and SingleBox, and its JobResult None and Cancelled.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum JobType
    {
        USql
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CompileMode
    {
        Semantic
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum JobResult
    {
        Succeeded,
        Failed
    }

    public class JobProperties
    {
        public JobProperties(string script)
        {
            Script = script;
        }

        public string Script { get; set; }
        public string RuntimeVersion { get; set; }
    }

    public class USqlJobProperties : JobProperties
    {
        public USqlJobProperties(string script) : base(script)
        {
        }

        public CompileMode? CompileMode { get; set; }
        public IList<Diagnostics> Diagnostics { get; set; }
    }

    public class Diagnostics
    {
        public string Severity { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Empty in this stub, whereas the package's class carries the error's fields, such as its
    /// message and severity.
    /// </summary>
    public class JobErrorDetails
    {
    }

    public class JobInformation
    {
        public JobInformation(string name, JobType type, JobProperties properties, Guid? jobId = null, string submitter = null)
        {
            Name = name;
            Type = type;
            Properties = properties;
            JobId = jobId;
            Submitter = submitter;
        }

        public string Name { get; set; }
        public Guid? JobId { get; set; }
        public JobType Type { get; set; }
        public string Submitter { get; set; }
        public JobProperties Properties { get; set; }
        public int? DegreeOfParallelism { get; set; }
        public int? Priority { get; set; }
        public JobResult? Result { get; set; }
        public IList<JobErrorDetails> ErrorMessage { get; set; }
    }
}
