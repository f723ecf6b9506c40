/*
 * Carries a task name, its status, and the account and storage account it concerns, all plain
 * strings copied by the constructor into public fields without checks.
 */
using Newtonsoft.Json;
using FileType = Microsoft.Azure.Management.DataLake.Store.Models.FileType;

namespace DataLakeConsoleAppDotNet
{
    public class StatusExtension
    {
        public string task;
        public string status;
        public string account;
        public string storageAccount;

        public StatusExtension(string task, string status, string account, string storageAccount)
        {
            this.task = task;
            this.status = status;
            this.account = account;
            this.storageAccount = storageAccount;
        }
    }
}
