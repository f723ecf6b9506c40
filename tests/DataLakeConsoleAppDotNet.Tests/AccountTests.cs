using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLakeConsoleAppDotNet.Tests
{
    public class AccountTests
    {
        private const string Local = " -accountName (local) -localRunServer 127.0.0.1:";

        /// <summary>
        /// Appends an account to the first subscription of the first tenant in cloud.json, so only
        /// a listing that rereads the cloud can show it; the file must already hold those arrays.
        /// </summary>
        private static void AddAccount(Service service, string name)
        {
            var path = Path.Combine(service.Cloud, "cloud.json");
            var cloud = JObject.Parse(File.ReadAllText(path));
            ((JArray)cloud["tenants"][0]["subscriptions"][0]["accounts"]).Add(new JObject { ["name"] = name, ["resourceGroup"] = "rg1" });
            File.WriteAllText(path, cloud.ToString());
        }

        [Fact]
        public void ListAccountsOfEveryTenantWithATokenThenForceRefresh()
        {
            using (var service = new Service())
            {
                // Adding t2's token makes adla3 visible beside adla1 and adla2, as the first
                // listing expects.
                service.Ok("-action credential -credentialAction add -tenantId t2 -credentialToken " + Service.Token2);
                Assert.Equal("[\"adla1\",\"adla2\",\"adla3\"]", service.Ok("-action listAccounts"));
                AddAccount(service, "adla0");
                // The list is expected to come from cache: adla0 is already in cloud.json but is
                // not shown yet.
                Assert.Equal("[\"adla1\",\"adla2\",\"adla3\"]", service.Ok("-action listAccounts"));
                // With forceRefresh the cloud is read again, and the names come back sorted: adla0
                // was appended last but is listed first.
                Assert.Equal("[\"adla0\",\"adla1\",\"adla2\",\"adla3\"]", service.Ok("-action listAccounts -forceRefresh true"));
            }
        }

        [Fact]
        public void ListAccountsWithFakeAnswersLoadingThenNames()
        {
            using (var service = new Service())
            {
                // The first call answers only a Loading placeholder; the loop then polls up to 50
                // times, 100 ms apart, about five seconds, until adla1 shows up.
                Assert.Equal("[\"Loading\"]", service.Ok("-action listAccountsWithFake"));
                var names = "";
                for (int i = 0; i < 50 && !names.Contains("adla1"); i++)
                {
                    Thread.Sleep(100);
                    names = service.Ok("-action listAccountsWithFake");
                }
                Assert.Equal("[\"adla1\",\"adla2\"]", names);
            }
        }

        [Fact]
        public void ListAccountsFromOneSubscription()
        {
            using (var service = new Service())
            {
                Assert.Equal("[\"adla2\"]", service.Ok("-action listAccountsFromSub -tenantId t1 -subscriptionId s2"));
            }
        }

        [Fact]
        public void SetupUserNameAndACLPathReloadsTheAccounts()
        {
            using (var service = new Service())
            {
                Assert.Equal("[\"adla1\",\"adla2\"]", service.Ok("-action listAccounts"));
                AddAccount(service, "adla9");
                // This setup action is expected to reload the accounts, so adla9 appears on the
                // next listing without forceRefresh.
                service.Ok("-action setupUserNameAndACLPath -userName u -aclPath p");
                Assert.Equal("[\"adla1\",\"adla2\",\"adla9\"]", service.Ok("-action listAccounts"));
            }
        }

        [Fact]
        public void AzureJobGivenOnlyTheAccountName()
        {
            using (var service = new Service())
            {
                service.Ok("-action credential -credentialAction add -tenantId t2 -credentialToken " + Service.Token2);
                // Only the account name is given; the URL-encoded answer must still name
                // subscription s3 and resource group rg3, so the service has to find them from
                // adla3.
                var answer = service.Ok("-action job -jobAction submitContent -accountName adla3 -scriptContent \"SELECT 1;\" -jobName byName");
                Assert.Contains("%2Fsubscriptions%2Fs3%2FresourceGroups%2Frg3%2F", answer);
            }
        }

        [Fact]
        public void LocalAccountUploadsAndJobsLandUnderLocal()
        {
            using (var service = new Service())
            {
                var local = Local + service.StandInPort;
                var data = Path.Combine(service.Work, "data.txt");
                File.WriteAllText(data, "local bytes");
                var script = Path.Combine(service.Work, "s.usql");
                File.WriteAllText(script, "SELECT 5;");

                // uploadToLocal names only the run server, with no account.
                service.Ok("-action storage -storageAction uploadToLocal -localPath \"" + data + "\" -datalakePath /in/a.txt -localRunServer 127.0.0.1:" + service.StandInPort);
                service.Ok("-action storage -storageAction uploadFile -localPath \"" + data + "\" -datalakePath /in/b.txt -trackId 8,l" + local);
                // The upload was tracked under id "8,l", so its status can be asked for afterwards
                // by that id.
                Assert.Equal("succeeded", (string)JObject.Parse(service.Ok("-action storage -storageAction checkStatus -trackId 8,l"))["status"]);
                service.Ok("-action job -jobAction submit -scriptPath \"" + script + "\" -jobName ls" + local);
                service.Ok("-action job -jobAction submitContent -scriptContent \"SELECT 6;\" -jobName lc" + local);
                service.Ok("-action job -jobAction compile -scriptPath \"" + script + "\"" + local);
                service.Ok("-action job -jobAction registerAssembly -assemblyPath \"" + data + "\" -databaseName master" + local);

                var root = Path.Combine(service.Cloud, "local");
                Assert.Equal("local bytes", File.ReadAllText(Path.Combine(root, "in", "a.txt")));
                Assert.Equal("local bytes", File.ReadAllText(Path.Combine(root, "in", "b.txt")));
                Assert.Equal("SELECT 5;", File.ReadAllText(Path.Combine(root, "jobs", "ls.usql")));
                Assert.Equal("SELECT 6;", File.ReadAllText(Path.Combine(root, "jobs", "lc.usql")));
                // Besides ls.usql, one more job file must hold the same text as s.usql, so the
                // compile request has to leave a script there too.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(root, "jobs")).Count(f => File.ReadAllText(f) == "SELECT 5;"));
                // registerAssembly must copy the file to exactly one Cache_..._data.txt at the
                // local root, and its registration script must load the assembly from that name
                // with a leading slash.
                var cached = Directory.GetFiles(root, "Cache_*_data.txt").Single();
                Assert.Equal("local bytes", File.ReadAllText(cached));
                Assert.Contains("CREATE ASSEMBLY [data] FROM \"/" + Path.GetFileName(cached) + "\";", File.ReadAllText(Path.Combine(root, "jobs", "RegisterAssemblydata.usql")));
            }
        }

        [Fact]
        public void AccountErrorPaths()
        {
            // Without a sign-in no tenant holds a credential, so the first listing is empty.
            using (var service = new Service(signIn: false))
            {
                Assert.Equal("[]", service.Ok("-action listAccounts"));
                service.Ok("-action credential -credentialAction add -tenantId t2 -credentialToken " + Service.Token2);
                Assert.Equal("[\"adla3\"]", service.Ok("-action listAccounts -forceRefresh true"));
                // Only t2's token is held, so adla1 of the other tenant cannot be found.
                service.Fails("-action storage -storageAction getDefaultStorage -accountName adla1", "Cannot find account: adla1");
            }
        }
    }
}
