/*
 * Drives the job actions of the console service on account adla1. Tests submit scripts, then read
 * them back through getJobInfo using the id that JobId takes from the submit answer; they also
 * check listing, compiling, assembly registration and failure messages. Jobs persist within one
 * Service, so later calls in a test see the jobs submitted earlier.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLakeConsoleAppDotNet.Tests
{
    public class JobTests
    {
        private const string Jobs = "-action job " + Service.Adla1 + " ";

        /// <summary>
        /// Takes the first "JobId" string value in the answer, and requires that same answer to
        /// hold a "/jobId/" link followed by that id, so every caller checks the link as well.
        /// </summary>
        private static string JobId(string answer)
        {
            var id = Regex.Match(answer, "\"JobId\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("/jobId/" + id, answer);
            return id;
        }

        /// <summary>
        /// Reads the script text back from the stored job's Properties.
        /// </summary>
        private static string Script(Service service, string jobId)
        {
            return (string)JObject.Parse(service.Ok(Jobs + "-jobAction getJobInfo -uuid " + jobId))["Properties"]["Script"];
        }

        [Fact]
        public void SubmitScriptFileWithCappedParallelism()
        {
            using (var service = new Service())
            {
                var script = Path.Combine(service.Work, "a.usql");
                File.WriteAllText(script, "SELECT 1;");
                // Asks for a parallelism of 20 but expects 8, so the service must cap it; because
                // a priority is given, no default-priority note may appear.
                var answer = service.Ok(Jobs + "-jobAction submit -scriptPath \"" + script + "\" -jobName n1 -priority 5 -degreeOfParallelism 20");
                Assert.Contains("Use max degree of parallelism: 8", answer);
                Assert.DoesNotContain("default priority", answer);
                var job = JObject.Parse(service.Ok(Jobs + "-jobAction getJobInfo -uuid " + JobId(answer)));
                Assert.Equal("n1", (string)job["Name"]);
                Assert.Equal(8, (int)job["DegreeOfParallelism"]);
                Assert.Equal(5, (int)job["Priority"]);
                Assert.Equal("SELECT 1;", (string)job["Properties"]["Script"]);
            }
        }

        [Fact]
        public void SubmitContentWithDefaults()
        {
            using (var service = new Service())
            {
                var answer = service.Ok(Jobs + "-jobAction submitContent -scriptContent \"SELECT 2;\" -jobName n2");
                // With no priority or parallelism given, the answer must report the defaults, 1000
                // and 5.
                Assert.Contains("Use default priority: 1000", answer);
                Assert.Contains("Use default degree of parallelism: 5", answer);
                Assert.Equal("SELECT 2;", Script(service, JobId(answer)));
            }
        }

        [Fact]
        public void CompileAnswersResultOrDiagnostics()
        {
            using (var service = new Service())
            {
                var script = Path.Combine(service.Work, "c.usql");
                File.WriteAllText(script, "SELECT 3;");
                Assert.Equal("\"Succeeded\"", service.Ok(Jobs + "-jobAction compile -scriptPath \"" + script + "\""));
                File.WriteAllText(script, "  ");
                // A blank script still succeeds as a call; its answer carries an error diagnostic
                // rather than "Succeeded".
                Assert.Contains("\"Severity\":\"Error\"", service.Ok(Jobs + "-jobAction compile -scriptPath \"" + script + "\""));
            }
        }

        [Fact]
        public void ListNewestFirstPagedAndCached()
        {
            using (var service = new Service())
            {
                var ids = new[] { "l1", "l2", "l3" }.Select(n => JobId(service.Ok(Jobs + "-jobAction submitContent -scriptContent \"SELECT 4;\" -jobName " + n))).ToList();
                Func<string, string[]> names = args => JArray.Parse(service.Ok(Jobs + "-jobAction list " + args)).Select(j => (string)j["name"]).ToArray();

                var first = names("-go true -continueBrowse false");
                // A fresh listing starts with the refresh marker and then the jobs newest first:
                // l3 was submitted last, so it comes before l2 and l1.
                Assert.Equal(new[] { "<< refresh >>", "l3", "l2", "l1" }, first.Take(4));
                Assert.Equal(new[] { "<< more >>" }, first.Where(n => n == "<< more >>"));
                Assert.Equal("<< more >>", first.Last());
                // go false must give back the same listing as before, which these tests take to
                // mean the cached page.
                Assert.Equal(first, names("-go false -continueBrowse false"));
                // top 1 keeps only the newest job, with the refresh and more markers around it.
                Assert.Equal(new[] { "<< refresh >>", "l3", "<< more >>" }, names("-go true -continueBrowse false -top 1"));
                // Continuing after one job, the next page starts at l2.
                Assert.Equal(new[] { "l2", "l1" }, names("-go true -continueBrowse 1").Take(2));

                // Index 1 skips the refresh marker, so this is l3, whose id is ids[2].
                var listed = JArray.Parse(service.Ok(Jobs + "-jobAction list -go true -continueBrowse false"))[1];
                Assert.Equal(ids[2], (string)listed["jobInformation"]["JobId"]);
                Assert.EndsWith("/jobId/" + ids[2], (string)listed["jobUrl"]);
            }
        }

        [Fact]
        public void RegisterAssemblyUploadsFilesAndSubmitsOneJob()
        {
            using (var service = new Service())
            {
                Func<string, string> write = name =>
                {
                    var path = Path.Combine(service.Work, name);
                    File.WriteAllText(path, "bytes of " + name);
                    return path;
                };
                var answer = service.Ok(Jobs + string.Format("-jobAction registerAssembly -assemblyPath \"{0}\" -databaseName master -dependencies \"{1}\" -resources \"{2}\" -replaceIfExists true",
                    write("A.dll"), write("B.dll"), write("r.txt")));

                // The three uploads are expected under /RegisterAssembly of store adls1, at any
                // depth, because they sit inside a Cache_ folder.
                var uploaded = Directory.GetFiles(service.StorePath("adls1", "/RegisterAssembly"), "*", SearchOption.AllDirectories);
                Assert.Equal(new[] { "A.dll", "B.dll", "r.txt" }, uploaded.Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal("bytes of r.txt", File.ReadAllText(uploaded.Single(f => f.EndsWith("r.txt"))));

                var script = Script(service, JobId(answer));
                Assert.StartsWith("USE DATABASE [master];", script);
                Assert.Contains("DROP ASSEMBLY IF EXISTS [A];", script);
                Assert.Contains("DROP ASSEMBLY IF EXISTS [B];", script);
                // A gets r.txt as an additional file named "r", without its extension, and both
                // paths must point into a Cache_ folder of adls1.
                Assert.Matches(@"CREATE ASSEMBLY \[A\] FROM ""adl://adls1\.azuredatalakestore\.net/RegisterAssembly/Cache_[^/]+/A\.dll"" WITH ADDITIONAL_FILES = \(""adl://adls1\.azuredatalakestore\.net/RegisterAssembly/Cache_[^/]+/r\.txt"" AS ""r""\);", script);
                Assert.Matches(@"CREATE ASSEMBLY \[B\] FROM ""adl://[^""]+/B\.dll"";", script);
            }
        }

        [Fact]
        public void JobErrorPaths()
        {
            using (var service = new Service())
            {
                // A script path that does not exist must fail with status 500 and a message naming
                // the path.
                service.Fails(Jobs + "-jobAction submit -scriptPath /none/x.usql -jobName n", "/none/x.usql", 500);
                // An id that is not a GUID must fail with a message mentioning Guid, while a
                // well-formed unknown GUID must fail as not existing.
                service.Fails(Jobs + "-jobAction getJobInfo -uuid not-a-guid", "Guid");
                service.Fails(Jobs + "-jobAction getJobInfo -uuid " + Guid.NewGuid(), "does not exist");
                service.Fails(Jobs + "-jobAction registerAssembly -databaseName master", "assemblyPath cannot be null or empty.");
                service.Fails(Jobs + "-jobAction juggle", "Unsupported jobAction : juggle");
            }
        }
    }
}
