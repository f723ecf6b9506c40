/*
 * Exercises the storage action of the service through Service. It covers paged listing with its
 * cache, file status, storage and container listings with SAS tokens, upload and ranged download
 * with tracked status, deletion, and error replies. Each test except the Region split builds its
 * own Service and writes fixture files straight into the adls1 store folder. It then sends
 * commands prefixed with the account arguments in Storage and checks the reply text or the files
 * on disk.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLakeConsoleAppDotNet.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The trailing space lets each test append -storageAction directly.
        /// </summary>
        private const string Storage = "-action storage " + Service.Adla1 + " ";

        private static string Names(string json)
        {
            // Reduces a listing reply to its entries' name fields joined by commas, so a whole
            // page compares as one string.
            return string.Join(",", JArray.Parse(json).Select(e => (string)e["name"]));
        }

        [Fact]
        public void ListPathPagesCachesAndRefreshes()
        {
            using (var service = new Service())
            {
                foreach (var name in new[] { "a", "b", "c", "d", "e" })
                {
                    service.WriteStoreFile("/f/" + name, name);
                }
                var list = Storage + "-storageAction listPath -datalakePath /f -listSize 2 ";
                // With listSize 2 the first page holds the refresh and parent markers, two names
                // and a more marker.
                Assert.Equal("<< refresh >>,..,a,b,<< more >>", Names(service.Ok(list + "-go true")));
                // continueBrowse gives the last name seen, so the next page starts after b; the
                // last page closes with --end-- instead of the more marker.
                Assert.Equal("c,d,<< more >>", Names(service.Ok(list + "-go true -continueBrowse b")));
                Assert.Equal("e,--end--", Names(service.Ok(list + "-go true -continueBrowse d")));

                service.WriteStoreFile("/f/0", "0");
                // After 0 is added, -go false still returns the earlier first page, while -go
                // refresh rereads it and 0 sorts ahead of a.
                Assert.Equal("<< refresh >>,..,a,b,<< more >>", Names(service.Ok(list + "-go false")));
                Assert.Equal("<< refresh >>,..,0,a,<< more >>", Names(service.Ok(list + "-go refresh")));
            }
        }

        [Fact]
        public void FileStatusOfFileAndFolder()
        {
            using (var service = new Service())
            {
                service.WriteStoreFile("/f/a.txt", "hello");
                var file = JObject.Parse(service.Ok(Storage + "-storageAction getFileStatus -datalakePath /f/a.txt"));
                Assert.Equal("FILE", (string)file["Type"]);
                // 5 is the length of "hello".
                Assert.Equal(5, (long)file["Length"]);
                var folder = JObject.Parse(service.Ok(Storage + "-storageAction getFileStatus -datalakePath /f"));
                Assert.Equal("DIRECTORY", (string)folder["Type"]);
            }
        }

        [Fact]
        public void StoragesContainersAndSasToken()
        {
            using (var service = new Service())
            {
                Assert.Equal("\"adls1\"", service.Ok(Storage + "-storageAction getDefaultStorage"));
                Assert.Equal("\"adls2\"", service.Ok(Storage + "-storageAction getDefaultStorage -storageName adls2"));
                Assert.Equal("[\"adls1\",\"adls2\"]", service.Ok(Storage + "-storageAction listStorages"));
                Assert.Equal("[\"blob1\"]", service.Ok(Storage + "-storageAction listStorages -isBlobStorage true"));
                Assert.Equal("[\"c1\",\"c2\"]", service.Ok(Storage + "-storageAction listBlobContainers -storageName blob1"));
                Assert.Equal("\"sv=1&sig=abc\"", service.Ok(Storage + "-storageAction getStorageSasToken -storageName blob1 -containerName c1"));
            }
        }

        [Fact]
        public void UploadDownloadAndStatus()
        {
            using (var service = new Service())
            {
                // 5 MiB plus 7 is 5,242,887 bytes; seed 1 makes the content the same on every run.
                var bytes = new byte[5 * 1024 * 1024 + 7];
                new Random(1).NextBytes(bytes);
                var local = Path.Combine(service.Work, "big.bin");
                File.WriteAllBytes(local, bytes);

                var upload = Storage + "-storageAction uploadFile -localPath \"" + local + "\" -datalakePath /up/big.bin ";
                service.Ok(upload + "-trackId 2,b");
                Assert.Equal(bytes, File.ReadAllBytes(service.StorePath("adls1", "/up/big.bin")));
                // Only big.bin may remain in /up, so the upload must leave no other files beside
                // it.
                Assert.Equal(new[] { "big.bin" }, Directory.GetFiles(service.StorePath("adls1", "/up")).Select(Path.GetFileName));
                // Uploading to an existing path without replaceIfExists is expected to fail.
                service.Fails(upload + "-trackId 3,b", "Forbidden");
                File.WriteAllBytes(local, bytes.Take(10).ToArray());
                service.Ok(upload + "-trackId 4,b -replaceIfExists true");
                Assert.Equal(bytes.Take(10), File.ReadAllBytes(service.StorePath("adls1", "/up/big.bin")));

                // Restores the full content in the store, since the replace above cut it to 10
                // bytes.
                File.WriteAllBytes(service.StorePath("adls1", "/up/big.bin"), bytes);
                var whole = Path.Combine(service.Work, "whole.bin");
                service.Ok(Storage + "-storageAction downloadRange -datalakePath /up/big.bin -localPath \"" + whole + "\" -trackId 1,a");
                Assert.Equal(bytes, File.ReadAllBytes(whole));
                var part = Path.Combine(service.Work, "part.bin");
                service.Ok(Storage + "-storageAction downloadRange -datalakePath /up/big.bin -localPath \"" + part + "\" -trackId 5,a -offset 100 -length 3000000");
                // Offset 100 and length 3,000,000 select source bytes 100 through 3,000,099.
                Assert.Equal(bytes.Skip(100).Take(3000000), File.ReadAllBytes(part));
                // part.bin now exists, so a second download into it must be refused.
                service.Fails(Storage + "-storageAction downloadRange -datalakePath /up/big.bin -localPath \"" + part + "\" -trackId 6,a", "already exists");

                Assert.Equal("succeeded", (string)JObject.Parse(service.Ok("-action storage -storageAction checkStatus -trackId 1,a"))["status"]);
                var all = JArray.Parse(service.Ok("-action storage -storageAction checkStatus -trackId ALL"));
                // The statuses match the trackIds in the order 1,a 2,b 3,b 4,b 5,a 6,a, not the
                // call order; 3,b and 6,a are the two refused calls.
                Assert.Equal(new[] { "succeeded", "succeeded", "failed", "succeeded", "succeeded", "failed" }, all.Take(6).Select(s => (string)s["status"]));
            }
        }

        [Fact]
        public void SplitKeepsPartsWithinTheMaximumFromTheDestinationOffset()
        {
            // Eleven bytes from source 5 to destination 7, in pieces of at most 4, give lengths 4,
            // 4 and 3, with both offsets moving by each piece's length: 7, 11, 15.
            var parts = new Region(5, 11, 7).Split(4).ToList();
            Assert.Equal(new long[] { 4, 4, 3 }, parts.Select(r => r.Length));
            Assert.Equal(new long[] { 5, 9, 13 }, parts.Select(r => r.SourceOffset));
            Assert.Equal(new long[] { 7, 11, 15 }, parts.Select(r => r.DestinationOffset));
        }

        [Fact]
        public void DeleteFileAndFolder()
        {
            using (var service = new Service())
            {
                var file = service.WriteStoreFile("/d/x.txt", "x");
                service.WriteStoreFile("/d/sub/y.txt", "y");
                Assert.Equal("200", service.Ok(Storage + "-storageAction deletePath -storageName adls1 -datalakePath /d/x.txt"));
                Assert.False(File.Exists(file));
                // The trailing slash marks a folder; the test expects the folder and its sub
                // folder to be gone.
                service.Ok(Storage + "-storageAction deletePath -storageName adls1 -datalakePath /d/");
                Assert.False(Directory.Exists(service.StorePath("adls1", "/d")));
            }
        }

        [Fact]
        public void StorageErrorPaths()
        {
            using (var service = new Service())
            {
                service.Fails(Storage + "-storageAction getFileStatus -datalakePath /none.txt", "/none.txt");
                service.Fails(Storage + "-storageAction deletePath -storageName adls1 -datalakePath /none.txt", "");
                service.Fails(Storage + "-storageAction uploadFile -localPath /none/here.bin -datalakePath /x -trackId 7,c", "here.bin");
                service.Fails(Storage + "-storageAction listPath -datalakePath / -listSize 2", "Object reference");
                service.Fails(Storage + "-storageAction shuffle", "invalid storage action shuffle");
                var data = Path.Combine(service.Work, "data.txt");
                File.WriteAllText(data, "x");
                // Nothing listens on a fresh free port, so the connection is refused.
                service.Fails("-action storage -storageAction uploadToLocal -localPath \"" + data + "\" -datalakePath /x -localRunServer 127.0.0.1:" + Service.FreePort(), "refused");
            }
        }
    }
}
