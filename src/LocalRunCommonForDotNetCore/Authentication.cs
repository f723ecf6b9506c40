/*
 * Keeps a process-wide cache of access tokens keyed by tenant id, with all access under one lock.
 * Tokens enter through UpdateCredential and are read during account listing and client creation,
 * which fail when a tenant has none. Also records a user name and a command-line path.
 */
using System;
using System.Collections.Generic;

using DataLakeConsoleAppDotNet;

namespace LocalRunCommonForDotNetCore
{
    public class Authentication
    {
        static string s_userName = null;

        public static string UserName
        {
            get { return s_userName; }
        }

        static string s_aclPath = null;

        public static void SetupUserNameAndAzureCmdLinePath(string userName, string cmdLinePath)
        {
            // String.Compare treats two nulls as equal, so the log line is written only when
            // either value changes.
            if (String.Compare(userName, s_userName) != 0 || String.Compare(cmdLinePath, s_aclPath) != 0)
            {
                s_userName = userName;
                s_aclPath = cmdLinePath;

                Logger.Instance.Log("ACL: " + s_aclPath + " Username: " + s_userName);
            }
        }

        public static string GetCredentials(string tenantName)
        {
            string credential;

            if (!TryGetCredential(tenantName, out credential))
            {
                // The listing retries catch Exception, so there this counts as one failed attempt.
                throw new Exception("Please sign into Azure first - ADL: Login");
            }

            return credential;
        }

        private static Dictionary<string, string> _credentialCache = new Dictionary<string, string>();
        private static object _credentialCacheLock = new object();

        public static void ResetCache()
        {
            lock (_credentialCacheLock)
            {
                _credentialCache.Clear();
            }
        }

        /// <summary>
        /// Adds or replaces the token; a null tenantId makes the dictionary throw.
        /// </summary>
        public static void UpdateCredential(string tenantId, string credentialToken)
        {
            lock (_credentialCacheLock)
            {
                string temp;
                if (_credentialCache.TryGetValue(tenantId, out temp))
                {
                    _credentialCache[tenantId] = credentialToken;
                }
                else
                {
                    _credentialCache.Add(tenantId, credentialToken);
                }
            }
        }

        public static bool TryGetCredential(string tenantId, out string token)
        {
            lock (_credentialCacheLock)
            {
                if (_credentialCache.TryGetValue(tenantId, out token))
                {
                    return true;
                }
                // On a miss, token is set to an empty string, not null.
                token = "";
                return false;
            }
        }

        /// <summary>
        /// Copies the values while holding the lock; their order follows the dictionary and is not
        /// defined, and tokens is never null.
        /// </summary>
        public static bool TryGetAvailableCredential(out List<string> tokens)
        {
            tokens = new List<string>();
            lock (_credentialCacheLock)
            {
                if (_credentialCache.Count > 0)
                {
                    foreach (var item in _credentialCache.Values)
                    {
                        tokens.Add(item);
                    }
                    return true;
                }
                return false;
            }
        }
    }
}
