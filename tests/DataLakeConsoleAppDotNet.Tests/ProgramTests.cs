/*
 * Runs the built program as a separate dotnet process in service mode and drives it over HTTP,
 * then checks credential and setup commands against an in-process Service. The process test waits
 * for a ping reply, then checks ping, an unknown action, setup with the log it writes, and exit
 * with code zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DataLakeConsoleAppDotNet.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartedProgramAnswersPingSetupAndExit()
        {
            // The folder name holds a space, so the working-folder path must survive being passed
            // as a single argument.
            var work = Directory.CreateTempSubdirectory("my work ").FullName;
            var port = Service.FreePort();
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // Each entry goes into ArgumentList, which quotes it on its own, so the path with a
            // space needs no manual quotes.
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "DataLakeConsoleAppDotNet.dll"),
                "-action", "startService", "-port", port.ToString(), "-sessionId", "s1", "-workingFolder", work, "-os", "linux" })
            {
                start.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(start))
            {
                try
                {
                    string text = null;
                    // Polls up to 100 times with 200 ms pauses, roughly 20 seconds, while the
                    // child starts; text stays null as long as each attempt throws.
                    for (int i = 0; i < 100 && text == null; i++)
                    {
                        try
                        {
                            // Post blocks on Result, so a refused connection arrives wrapped in
                            // AggregateException, which the catch below expects.
                            Service.Post(string.Format("http://localhost:{0}/DataLake/", port), "-action ping", out text);
                        }
                        catch (AggregateException)
                        {
                            Thread.Sleep(200);
                        }
                    }
                    Assert.Equal("DBBA1BB5-3E0C-4A3E-9359-ED3FDC7BFF98", text);
                    var uri = string.Format("http://127.0.0.1:{0}/DataLake", port);
                    Assert.Equal(200, Service.Post(uri, "-action ping", out text));
                    Assert.Equal("DBBA1BB5-3E0C-4A3E-9359-ED3FDC7BFF98", text);
                    Assert.Equal(400, Service.Post(uri, "-action dance", out text));
                    Assert.Equal("Invalid command", text);

                    Assert.Equal(200, Service.Post(uri, "-action setupUserNameAndACLPath -userName someone -aclPath /acl", out text));
                    // Single() demands exactly one file in the log folder, which holds because the
                    // working folder was created empty.
                    var log = Directory.GetFiles(Path.Combine(work, "log")).Select(File.ReadAllText).Single();
                    Assert.Contains("ACL: /acl Username: someone", log);
                    Assert.Contains("Date        : " + DateTime.Now.ToShortDateString(), log);

                    Assert.Equal(200, Service.Post(uri, "-action exit", out text));
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // Kills the child only if an assertion left it running, so it does not outlive
                    // the test before the folder is deleted.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    Directory.Delete(work, true);
                }
            }
        }

        [Fact]
        public void CredentialAddThenClear()
        {
            // Without signIn no credential is added, so the first storage call must be refused.
            using (var service = new Service(signIn: false))
            {
                var call = "-action storage -storageAction listStorages " + Service.Adla1;
                service.Fails(call, "Please sign into Azure first");
                service.Ok("-action credential -credentialAction add -tenantId t1 -credentialToken " + Service.Token1);
                Assert.Equal("[\"adls1\",\"adls2\"]", service.Ok(call));
                service.Ok("-action credential -credentialAction clear");
                service.Fails(call, "Please sign into Azure first");
            }
        }

        [Fact]
        public void SetupWithoutUserNameIsRefused()
        {
            using (var service = new Service())
            {
                service.Fails("-action setupUserNameAndACLPath -aclPath /acl", "Missing userName or aclPath");
            }
        }
    }
}
