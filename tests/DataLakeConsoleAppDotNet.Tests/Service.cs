/*
 * Hosts the DatalakeLocalHost in the test process on a free port beside an AzureStandIn.StandIn
 * server on another, each test with its own cloud and work temp folders. The constructor wires the
 * environment variable and Constants.managementUri to these, resets the caches and may sign in as
 * t1. Dispose stops both servers and deletes the folders. Every request goes through Post, with
 * Send adding the working folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using DataLakeConsoleAppDotNet;
using LocalRunCommonForDotNetCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataLakeConsoleAppDotNet.Tests
{
    /// <summary>
    /// The service in this process on a free port, with the Azure stand-in on another and a cloud
    /// folder of its own, copied from the sample; the static caches start empty.
    /// </summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// Token1 is the credential the constructor adds for tenant t1 when signIn is true.
        /// </summary>
        public const string Token1 = "e30.eyJ0aWQiOiJ0MSJ9.x";
        public const string Token2 = "e30.eyJ0aWQiOiJ0MiJ9.x";
        public const string Adla1 = "-accountName adla1 -tenantId t1 -subscriptionId s1 -resourceGroupName rg1";
        private static readonly HttpClient s_client = new HttpClient();
        private readonly DatalakeLocalHost _host;
        private readonly AzureStandIn.StandIn _standIn;
        private readonly string _uri;

        public string Cloud { get; private set; }
        public string Work { get; private set; }
        public int StandInPort { get; private set; }

        public Service(bool signIn = true)
        {
            Cloud = Directory.CreateTempSubdirectory("cloud").FullName;
            Work = Directory.CreateTempSubdirectory("work ").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "cloud.json"), Path.Combine(Cloud, "cloud.json"));
            // These settings are process-wide, so two Services alive at once would overwrite each
            // other's; the assembly attribute above keeps tests from running in parallel.
            Environment.SetEnvironmentVariable("AZURE_STANDIN_DIR", Cloud);
            StandInPort = FreePort();
            _standIn = new AzureStandIn.StandIn(StandInPort);
            Constants.managementUri = string.Format("http://127.0.0.1:{0}/", StandInPort);
            Authentication.ResetCache();
            Accounts.ResetCache();
            Job.ResetCache();
            DatalakeLocalHost.ResetCache();
            _uri = string.Format("http://127.0.0.1:{0}/DataLake/", FreePort());
            _host = new DatalakeLocalHost(_uri, "test");
            if (signIn)
            {
                // Sent through Ok, so it runs only after _uri and _host are set, and a failed
                // sign-in fails construction.
                Ok("-action credential -credentialAction add -tenantId t1 -credentialToken " + Token1);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port; the listener is stopped so the
            // caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int Post(string uri, string body, out string text)
        {
            // Blocks on Result, so transport failures arrive as AggregateException; error statuses
            // are returned, not thrown.
            using (var response = s_client.PostAsync(uri, new StringContent(body)).Result)
            {
                text = response.Content.ReadAsStringAsync().Result;
                return (int)response.StatusCode;
            }
        }

        public int Send(string body, out string text)
        {
            // The path is quoted because Work's folder name ends in a space.
            return Post(_uri, body + " -workingFolder \"" + Work + "\"", out text);
        }

        /// <summary>
        /// Sends the command and asserts a 200.
        /// </summary>
        public string Ok(string body)
        {
            string text;
            var status = Send(body, out text);
            Assert.True(status == 200, status + ": " + text);
            return text;
        }

        /// <summary>
        /// Sends the command and asserts that status, with a text that holds the words.
        /// </summary>
        public void Fails(string body, string words, int expected = 400)
        {
            string text;
            var status = Send(body, out text);
            Assert.True(status == expected, status + ": " + text);
            Assert.Contains(words, text);
        }

        public string StorePath(string store, string path)
        {
            // TrimStart is needed because Path.Combine drops earlier parts when a later one is
            // rooted: "/f/a" gives Cloud/store/adls1/f/a instead of just /f/a.
            return Path.Combine(Cloud, "store", store, path.TrimStart('/'));
        }

        public string WriteStoreFile(string path, string text)
        {
            var local = StorePath("adls1", path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, text);
            return local;
        }

        public void Dispose()
        {
            // The servers stop before the folders are deleted, and the authentication cache is
            // cleared so the next test starts signed out.
            _host.Dispose();
            _standIn.Dispose();
            Authentication.ResetCache();
            Directory.Delete(Cloud, true);
            Directory.Delete(Work, true);
        }
    }
}
