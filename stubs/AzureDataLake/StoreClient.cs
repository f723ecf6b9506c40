// Stand-in for DataLakeStoreFileSystemManagementClient and its models from the package
// Microsoft.Azure.Management.DataLake.Store, which no registry here serves: the files of each
// store account live under store/<account> in the cloud folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Azure.Management.DataLake.Analytics;
using Microsoft.Azure.Management.DataLake.Store.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Management.DataLake.Store
{
    /// <summary>
    /// Serves the store's file system operations from local disk rather than over the network: each
    /// call first checks, through the cloud folder's accounts for the caller's credentials, that
    /// some account lists the store account, then maps the store path onto a file or folder under
    /// the cloud folder. Results come back as a bare status code or a result object built from that
    /// local entry. The constructor keeps only the credentials and ignores the other arguments.
    /// </summary>
    public class DataLakeStoreFileSystemManagementClient : ServiceClient<DataLakeStoreFileSystemManagementClient>
    {
        public DataLakeStoreFileSystemManagementClient(ServiceClientCredentials credentials, string userAgent, string adlsFileSystemDnsSuffix, int timeoutInMinutes)
        {
            FileSystem = new FileSystemOperations(credentials);
        }

        public FileSystemOperations FileSystem { get; private set; }
    }

    public class FileSystemOperations
    {
        private readonly ServiceClientCredentials _credentials;

        internal FileSystemOperations(ServiceClientCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// The local path of a store path, once the token's tenant is found to hold that store account.
        /// </summary>
        private string LocalPath(string accountName, string path)
        {
            if (!CloudFolder.Accounts(_credentials).Any(t => (t.Item2["dataLakeStoreAccounts"] ?? new JArray()).Any(n => (string)n == accountName)))
            {
                throw new CloudException(string.Format("Data Lake Store account '{0}' does not exist.", accountName));
            }
            return Path.Combine(CloudFolder.Dir, "store", accountName, (path ?? "").TrimStart('/'));
        }

        private string ExistingPath(string accountName, string path)
        {
            var local = LocalPath(accountName, path);
            if (!File.Exists(local) && !Directory.Exists(local))
            {
                throw new CloudException(string.Format("'{0}' does not exist in account '{1}'.", path, accountName));
            }
            return local;
        }

        private static Task<AzureOperationResponse> Status(Func<HttpStatusCode> action)
        {
            return Task.Run(() => new AzureOperationResponse { Response = new HttpResponseMessage(action()) });
        }

        public Task<AzureOperationResponse> CreateWithHttpMessagesAsync(string accountName, string path, Stream streamContents = null, bool? overwrite = null)
        {
            return Status(() =>
            {
                var local = LocalPath(accountName, path);
                if (File.Exists(local) && overwrite != true)
                {
                    return HttpStatusCode.Forbidden;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                using (var file = File.Create(local))
                {
                    if (streamContents != null)
                    {
                        streamContents.CopyTo(file);
                    }
                }
                return HttpStatusCode.Created;
            });
        }

        public Task<AzureOperationResponse> AppendWithHttpMessagesAsync(string accountName, string path, Stream streamContents)
        {
            return Status(() =>
            {
                using (var file = new FileStream(ExistingPath(accountName, path), FileMode.Append))
                {
                    streamContents.CopyTo(file);
                }
                return HttpStatusCode.OK;
            });
        }

        public Task<AzureOperationResponse<Stream>> OpenWithHttpMessagesAsync(string accountName, string path, long? length = null, long? offset = null)
        {
            return CloudFolder.Answer<Stream>(() =>
            {
                using (var file = File.OpenRead(ExistingPath(accountName, path)))
                {
                    file.Seek(offset ?? 0, SeekOrigin.Begin);
                    var buffer = new byte[Math.Max(0, Math.Min(length ?? long.MaxValue, file.Length - file.Position))];
                    file.ReadExactly(buffer);
                    return new MemoryStream(buffer);
                }
            });
        }

        /// <summary>
        /// The stream holds "sources=a,b,c": those files are appended to path in that order, then deleted.
        /// </summary>
        public Task<AzureOperationResponse> MsConcatWithHttpMessagesAsync(string accountName, string path, Stream streamContents)
        {
            return Status(() =>
            {
                var sources = new StreamReader(streamContents).ReadToEnd().Substring("sources=".Length).Split(',').Select(s => ExistingPath(accountName, s)).ToList();
                using (var file = new FileStream(LocalPath(accountName, path), FileMode.Append))
                {
                    foreach (var source in sources)
                    {
                        using (var part = File.OpenRead(source))
                        {
                            part.CopyTo(file);
                        }
                    }
                }
                sources.ForEach(File.Delete);
                return HttpStatusCode.OK;
            });
        }

        public Task<AzureOperationResponse<FileOperationResult>> DeleteWithHttpMessagesAsync(string accountName, string path, bool? recursive = null)
        {
            return CloudFolder.Answer(() =>
            {
                var local = LocalPath(accountName, path);
                var deleted = File.Exists(local) || Directory.Exists(local);
                if (File.Exists(local))
                {
                    File.Delete(local);
                }
                else if (Directory.Exists(local))
                {
                    Directory.Delete(local, recursive == true);
                }
                return new FileOperationResult { OperationResult = deleted };
            });
        }

        public Task<AzureOperationResponse<FileStatusResult>> GetFileStatusWithHttpMessagesAsync(string accountName, string path)
        {
            return CloudFolder.Answer(() => new FileStatusResult { FileStatus = ToStatus(ExistingPath(accountName, path), "") });
        }

        /// <summary>
        /// The folder's entries by ordinal name: those after listAfter, at most listSize.
        /// </summary>
        public FileStatusesResult ListFileStatus(string accountName, string path, int? listSize = null, string listAfter = null)
        {
            var folder = ExistingPath(accountName, path);
            if (!Directory.Exists(folder))
            {
                throw new CloudException(string.Format("'{0}' is not a folder.", path));
            }
            IEnumerable<string> names = Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
            if (listAfter != null)
            {
                names = names.Where(n => string.CompareOrdinal(n, listAfter) > 0);
            }
            if (listSize.HasValue)
            {
                names = names.Take(listSize.Value);
            }
            return new FileStatusesResult
            {
                FileStatuses = new FileStatuses { FileStatus = names.Select(n => ToStatus(Path.Combine(folder, n), n)).ToList() }
            };
        }

        private static FileStatusProperties ToStatus(string local, string pathSuffix)
        {
            var isFile = File.Exists(local);
            FileSystemInfo info = isFile ? new FileInfo(local) : new DirectoryInfo(local);
            // Owner, Group and BlockSize are never set, so they stay null in this stub, unlike
            // Azure Data Lake Store, whose file status reports an owner, a group and a block size.
            return new FileStatusProperties
            {
                PathSuffix = pathSuffix,
                Type = isFile ? FileType.FILE : FileType.DIRECTORY,
                Length = isFile ? ((FileInfo)info).Length : 0,
                AccessTime = new DateTimeOffset(info.LastAccessTimeUtc).ToUnixTimeMilliseconds(),
                ModificationTime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                Permission = OperatingSystem.IsWindows() ? null : Convert.ToString((int)info.UnixFileMode & 511, 8)
            };
        }
    }
}

namespace Microsoft.Azure.Management.DataLake.Store.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FileType
    {
        FILE,
        DIRECTORY
    }

    public class FileStatusProperties
    {
        public long? AccessTime { get; set; }
        public long? BlockSize { get; set; }
        public string Group { get; set; }
        public long? Length { get; set; }
        public long? ModificationTime { get; set; }
        public string Owner { get; set; }
        public string PathSuffix { get; set; }
        public string Permission { get; set; }
        public FileType? Type { get; set; }
    }

    public class FileStatusResult
    {
        public FileStatusProperties FileStatus { get; set; }
    }

    public class FileStatuses
    {
        public IList<FileStatusProperties> FileStatus { get; set; }
    }

    public class FileStatusesResult
    {
        public FileStatuses FileStatuses { get; set; }
    }

    public class FileOperationResult
    {
        public bool? OperationResult { get; set; }
    }
}
