/*
 * Shared settings for sign-in, client creation and account listing, held as public static fields
 * rather than const, so they can be changed at run time.
 */
namespace DataLakeConsoleAppDotNet
{
    public class Constants
    {
        public static int chunkSize = 1048576;
        public static string authority = @"https://login.windows.net";
        public static string commonTenantName = @"common";
        public static string resource = @"https://management.core.windows.net/";
        public static string redirectURI = @"https://portal.azure.com/";
        #region  CLI sign-in consts
        public static string clientID = @"00000000-0000-0000-0000-000000000000";
        public static string login_promteValue = "login";
        public static string attemptnone_promoteValue = "attempt_none";
        public static string refreshsession = "refresh_session";
        #endregion
        public static string managementUri = @"https://management.azure.com/";
        public static string hdinsightClusterUri = @"https://main.hdinsight.ext.azure.com/";
        public static string default_cluster_endpoint = @"https://{0}.azurehdinsight.net";
        public static string blob_url_suffix = @".blob.core.windows.net";
        public static string localAccount = @"(local)";
        /// <summary>
        /// The retry loops use this as an inclusive bound, so 3 allows four attempts per call.
        /// </summary>
        public static int retryMax = 3;
        /// <summary>
        /// Takes four arguments in order: subscription id, resource group, account name and job id.
        /// They go into an already URL-encoded path, so they are inserted exactly as given.
        /// </summary>
        public static string jobUrlFormat = "https://portal.azure.com/?#blade/Microsoft_Azure_D"  +
                "ataLakeAnalytics/SqlIpJobDetailsBlade/accountId/" +
                "%2Fsubscriptions%2F{0}%2FresourceGroups%2F{1}%2Fproviders%2F" +
                "Microsoft.DataLakeAnalytics%2Faccounts%2F{2}/jobId/{3}";
    }
}
