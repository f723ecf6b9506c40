/*
 * Holds the identity of one analytics account plus its working folder and default storage; tenant,
 * subscription and resource group may be left null and filled in later by
 * Accounts.UpdateAccountInformation.
 */
using Microsoft.Azure.Management.DataLake.Analytics;
using Microsoft.Azure.Management.DataLake.Analytics.Models;
using Microsoft.Rest.Azure.OData;
using System.Collections.Concurrent;
using Microsoft.Azure.Management.ResourceManager;
using System.Net.Http;
using Microsoft.Rest;
using DataLakeConsoleAppDotNet;

namespace LocalRunCommonForDotNetCore
{
    public class AccountInformation
    {
        public string tenantId;
        public string subscriptionId;
        public string resourceGroupName;
        public string workingFolder;
        public string accountName;
        public string defaultStorage;

        /// <summary>
        /// Copies fields from Parameters, with storageName becoming defaultStorage.
        /// </summary>
        public AccountInformation(Parameters p) :
            this(p.accountName, p.tenantId, p.subscriptionId, p.resourceGroupName, p.workingFolder, p.storageName)
        {
        }

        public AccountInformation(string accountName, string tenantId, string subscriptionId, string resourceGroupName, string workingFolder, string defaultStorage = null)
        {
            this.accountName = accountName;
            this.tenantId = tenantId;
            this.subscriptionId = subscriptionId;
            this.resourceGroupName = resourceGroupName;
            this.workingFolder = workingFolder;
            this.defaultStorage = defaultStorage;
        }
    }
}
