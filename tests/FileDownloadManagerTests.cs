using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.framework.resources;
using evritra.mivenor.service.framework.services.Download;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace ImageDownloader.Tests
{
    // one class, so the tests of the singleton manager never run in parallel
    public class FileDownloadManagerTests : IClassFixture<ServerFixture>, IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        private readonly ServerFixture mServer;
        private readonly string mLocalFolder;
        private readonly ConcurrentQueue<RemoteDownloadStatusEventArgs> mEvents = new ConcurrentQueue<RemoteDownloadStatusEventArgs>();

        private FileDownloadManager Manager
        {
            get
            {
                return FileDownloadManager.Instance;
            }
        }

        public FileDownloadManagerTests(ServerFixture server)
        {
            mServer = server;
            mServer.Server.ChunkDelay = 0;
            mServer.Server.FailRequests = 0;
            mServer.Server.IgnoreRange = false;
            mLocalFolder = Path.Combine(mServer.Folder, "local-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mLocalFolder);
            Manager.OnRemoteDownloadStatusChanged += Record;
        }

        public void Dispose()
        {
            Manager.OnRemoteDownloadStatusChanged -= Record;
        }

        [Fact]
        public void AddAutoListDownloadsEachFile()
        {
            string first = mServer.Serve("list-a.bin", 200000);
            string second = mServer.Serve("list-b.bin", 50000);

            Manager.AddAuto(new List<DownloadInfo> { NewInfo(first), NewInfo(second) });

            WaitFor(first, DownloadStatus.Success);
            WaitFor(second, DownloadStatus.Success);
            AssertDownloaded("list-a.bin");
            AssertDownloaded("list-b.bin");
        }

        [Fact]
        public void StopOneThenReStartResumesFromTmp()
        {
            mServer.Server.ChunkDelay = 100;
            string url = mServer.Serve("pause.bin", 640000);
            DownloadInfo info = NewInfo(url);

            Manager.AddAuto(info);
            WaitUntil(() => info.LocalFileSize > 0, "pause.bin started");
            Manager.Stop(url);

            // resume as soon as the pause is seen
            WaitUntil(() => info.Status == DownloadStatus.UserManuallyStop, "pause.bin paused");
            Assert.InRange(new FileInfo(Path.Combine(mLocalFolder, "pause.bin.tmp")).Length, 1, 639999);

            mServer.Server.ChunkDelay = 0;
            Manager.ReStart(url);

            WaitFor(url, DownloadStatus.Success);
            AssertDownloaded("pause.bin");
        }

        [Fact]
        public void StopAllThenReStartAndAddAutoGoOn()
        {
            mServer.Server.ChunkDelay = 100;
            DownloadInfo first = NewInfo(mServer.Serve("stop-all-a.bin", 640000));
            DownloadInfo second = NewInfo(mServer.Serve("stop-all-b.bin", 640000));

            Manager.AddAuto(new List<DownloadInfo> { first, second });
            WaitUntil(() => first.LocalFileSize > 0 && second.LocalFileSize > 0, "both started");
            Manager.Stop();

            WaitFor(first.FileUrl, DownloadStatus.UserManuallyStop);
            WaitFor(second.FileUrl, DownloadStatus.UserManuallyStop);

            // the thread has started already: starting it again does nothing
            Manager.StartDownloading();

            // the download thread goes on after Stop()
            mServer.Server.ChunkDelay = 0;
            Manager.ReStart(first.DownloadUrl);
            Manager.AddAuto(NewInfo(second.DownloadUrl));

            WaitFor(first.FileUrl, DownloadStatus.Success);
            WaitFor(second.FileUrl, DownloadStatus.Success);
            AssertDownloaded("stop-all-a.bin");
            AssertDownloaded("stop-all-b.bin");
        }

        [Fact]
        public void DeleteRemovesWaitingDownloadingAndDownloaded()
        {
            DownloadInfo downloaded = NewInfo(mServer.Serve("delete-downloaded.bin", 50000));
            Manager.AddAuto(downloaded);
            WaitFor(downloaded.FileUrl, DownloadStatus.Success);

            mServer.Server.ChunkDelay = 100;
            DownloadInfo waiting = NewInfo(mServer.Serve("delete-waiting.bin", 640000));
            DownloadInfo downloading = NewInfo(mServer.Serve("delete-downloading.bin", 640000));
            Manager.AddAuto(new List<DownloadInfo> { waiting, downloading });
            WaitUntil(() => waiting.LocalFileSize > 0 && downloading.LocalFileSize > 0, "both started");

            // a paused download waits in the queue with its .tmp
            Manager.Stop(waiting.FileUrl);
            WaitFor(waiting.FileUrl, DownloadStatus.UserManuallyStop);

            Manager.Delete(waiting.FileUrl);
            Manager.Delete(downloading.FileUrl);
            Manager.Delete(downloaded.FileUrl);

            WaitFor(waiting.FileUrl, DownloadStatus.Deleted);
            WaitFor(downloading.FileUrl, DownloadStatus.Deleted);
            WaitFor(downloaded.FileUrl, DownloadStatus.Deleted);
            Assert.Empty(Directory.GetFiles(mLocalFolder).Select(Path.GetFileName));

            // a download deleted while running is not saved as downloaded
            var saved = Manager.Load().SelectMany(n => n.Value).Select(n => n.FileUrl).ToList();
            Assert.DoesNotContain(waiting.FileUrl, saved);
            Assert.DoesNotContain(downloading.FileUrl, saved);
            Assert.DoesNotContain(downloaded.FileUrl, saved);
        }

        [Fact]
        public void AddDownloadsToFileTypeFolderAndReportsCompletion()
        {
            mServer.Server.ChunkDelay = 100;
            Configurations.FileSaveLocalPath["image"] = mLocalFolder;
            DownloadInfo info = NewInfo(mServer.Serve("add.bin", 320000));
            info.LocalPath = null;
            info.FileType = "image";
            DownloadStatus completed = DownloadStatus.Waitting;
            info.OnComplete += (sender, status) => completed = status;

            Manager.Add(info);

            WaitFor(info.FileUrl, DownloadStatus.Success);
            AssertDownloaded("add.bin");
            Assert.Equal(DownloadStatus.Success, completed);
            Assert.Equal("0KB/S", info.Speed);
            Assert.Matches(@"^\d\d:\d\d:\d\d$", info.NeedTakesTime);
        }

        [Fact]
        public void PartialTmpIsResumedWithRange()
        {
            string url = mServer.Serve("partial.bin", 300000);
            File.WriteAllBytes(Path.Combine(mLocalFolder, "partial.bin.tmp"), File.ReadAllBytes(Path.Combine(mServer.Folder, "partial.bin")).Take(120000).ToArray());

            Manager.AddAuto(NewInfo(url));

            WaitFor(url, DownloadStatus.Success);
            AssertDownloaded("partial.bin");

            // a server that ignores the range sends the whole file: the .tmp starts over
            mServer.Server.IgnoreRange = true;
            string whole = mServer.Serve("whole.bin", 300000);
            File.WriteAllBytes(Path.Combine(mLocalFolder, "whole.bin.tmp"), File.ReadAllBytes(Path.Combine(mServer.Folder, "whole.bin")).Take(120000).ToArray());
            Manager.AddAuto(NewInfo(whole));
            WaitFor(whole, DownloadStatus.Success);
            AssertDownloaded("whole.bin");

            // a failed try is retried, and the retry that completes the file counts
            mServer.Server.FailRequests = 1;
            DownloadInfo retried = NewInfo(mServer.Serve("retried.bin", 50000));
            retried.FileSize = 50000;
            Manager.AddAuto(retried);
            WaitFor(retried.FileUrl, DownloadStatus.Success);
            AssertDownloaded("retried.bin");
        }

        [Fact]
        public void StateIsSavedAndLoaded()
        {
            string downloadingPath = Path.Combine(mLocalFolder, "downloading.json");
            string downloadedPath = Path.Combine(mLocalFolder, "downloaded.json");
            Manager.Initialize(new DownloadInfoToJson(), downloadingPath, downloadedPath);
            string done = mServer.Serve("saved.bin", 50000);
            string failed = mServer.Server.Address + "saved-missing.bin";

            Manager.AddAuto(new List<DownloadInfo> { NewInfo(done), NewInfo(failed) });
            WaitFor(done, DownloadStatus.Success);
            WaitFor(failed, DownloadStatus.FailedDueToSomeReason);

            Dictionary<DownloadInfoType, List<DownloadInfo>> loaded = Manager.Load();
            Assert.Contains(loaded[DownloadInfoType.Downloaded], n => n.FileUrl == done);
            Assert.Contains(loaded[DownloadInfoType.Waitting], n => n.FileUrl == failed);
            Assert.Contains("saved.bin", File.ReadAllText(downloadedPath));
            Assert.Equal(Path.Combine(mLocalFolder, "saved.bin"), Manager.GetFilePath(done));
            Assert.Null(Manager.GetFilePath(mServer.Server.Address + "unknown.bin"));
        }

        [Fact]
        public void Md5IsChecked()
        {
            string right = mServer.Serve("md5-right.bin", 50000);
            string wrong = mServer.Serve("md5-wrong.bin", 50000);
            DownloadInfo rightInfo = NewInfo(right);
            DownloadInfo wrongInfo = NewInfo(wrong);
            using (MD5 md5 = MD5.Create())
            {
                rightInfo.MD5 = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(Path.Combine(mServer.Folder, "md5-right.bin")))).Replace("-", "").ToLower();
            }
            wrongInfo.MD5 = rightInfo.MD5;

            Manager.AddAuto(new List<DownloadInfo> { rightInfo, wrongInfo });

            WaitFor(right, DownloadStatus.Success);
            WaitFor(wrong, DownloadStatus.CheckErrorReDownload);
            AssertDownloaded("md5-right.bin");
            Assert.Equal("MD5 check failed", wrongInfo.ErrorMessage);
            Assert.Empty(Directory.GetFiles(mLocalFolder, "md5-wrong.bin*"));
        }

        [Fact]
        public void ZipIsUnzippedAndPresentFilesAreNotDownloaded()
        {
            string zip = mServer.Server.Address + "pack.zip";
            WriteZip(Path.Combine(mServer.Folder, "pack.zip"));
            WriteZip(Path.Combine(mLocalFolder, "present.zip"));
            File.WriteAllText(Path.Combine(mLocalFolder, "present.txt"), "kept");
            DownloadInfo zipInfo = NewInfo(zip);
            DownloadInfo presentZip = NewInfo(mServer.Server.Address + "present.zip");
            DownloadInfo presentFile = NewInfo(mServer.Server.Address + "present.txt");
            zipInfo.UnZip = true;
            presentZip.UnZip = true;

            Manager.AddAuto(new List<DownloadInfo> { zipInfo, presentZip, presentFile });

            WaitFor(zip, DownloadStatus.Success);
            WaitFor(presentZip.FileUrl, DownloadStatus.Success);
            WaitFor(presentFile.FileUrl, DownloadStatus.AlreadyExists);
            Assert.Equal("inside", File.ReadAllText(Path.Combine(mLocalFolder, "pack", "entry.txt")));
            Assert.Equal("inside", File.ReadAllText(Path.Combine(mLocalFolder, "present", "entry.txt")));
            Assert.False(File.Exists(Path.Combine(mLocalFolder, "pack.zip")));
            Assert.False(File.Exists(Path.Combine(mLocalFolder, "present.zip")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(mLocalFolder, "present.txt")));
            Assert.Equal(Path.Combine(mLocalFolder, "pack"), Manager.GetFilePath(zip));
        }

        [Fact]
        public void FailuresAreReported()
        {
            DownloadInfo missing = NewInfo(mServer.Server.Address + "missing.bin");
            DownloadInfo missingSized = NewInfo(mServer.Server.Address + "missing-sized.bin");
            DownloadInfo tooBig = NewInfo(mServer.Serve("too-big.bin", 1000));
            missingSized.FileSize = 1000;
            tooBig.FileSize = long.MaxValue / 2;

            Manager.AddAuto(new List<DownloadInfo> { missing, missingSized, tooBig });

            WaitFor(missing.FileUrl, DownloadStatus.FailedDueToSomeReason);
            WaitFor(missingSized.FileUrl, DownloadStatus.DownloadFailedDueToFileNotFound);
            WaitFor(tooBig.FileUrl, DownloadStatus.NoEnoughDiskSpace);
            Assert.Equal("Download failed", missingSized.ErrorMessage);
            Assert.Equal("Not enough space.", tooBig.ErrorMessage);
        }

        [Fact]
        public void ExpiredLinkIsRenewed()
        {
            Configurations.ResourceServiceUrl = mServer.Server.Address + "renew";
            string url = mServer.Serve("expired.bin", 50000);
            DownloadInfo info = NewInfo(url + "?X-Amz-Date=20200101T000000Z&X-Amz-Expires=3600");

            Manager.AddAuto(info);

            WaitFor(url, DownloadStatus.Success);
            AssertDownloaded("expired.bin");
            Assert.StartsWith(url + "?X-Amz-Date=", info.DownloadUrl);
            Assert.DoesNotContain("20200101", info.DownloadUrl);

            // a renewal that fails ends the download, reported
            Configurations.ResourceServiceUrl = mServer.Server.Address + "no-service";
            DownloadInfo unrenewed = NewInfo(mServer.Serve("unrenewed.bin", 1000) + "?X-Amz-Date=20200101T000000Z&X-Amz-Expires=3600");
            Manager.AddAuto(unrenewed);
            WaitFor(unrenewed.FileUrl, DownloadStatus.DownloadExcepted);
            Assert.Equal("Download failed", unrenewed.ErrorMessage);
        }

        [Fact]
        public void GetFileSizeAsksTheServer()
        {
            long size;

            Assert.True(Manager.GetFileSize(mServer.Serve("size.bin", 12345), out size));
            Assert.Equal(12345, size);
            Assert.False(Manager.GetFileSize(mServer.Server.Address + "size-missing.bin", out size));
        }

        private static void WriteZip(string path)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("entry.txt").Open()))
            {
                writer.Write("inside");
            }
        }

        private DownloadInfo NewInfo(string url)
        {
            string fileName = Path.GetFileName(new Uri(url).LocalPath);
            return new DownloadInfo
            {
                FileUrl = url.Split('?')[0],
                DownloadUrl = url,
                FileName = fileName,
                OriginalFileName = fileName,
                LocalPath = mLocalFolder
            };
        }

        private void Record(object sender, RemoteDownloadStatusEventArgs e)
        {
            mEvents.Enqueue(e);
        }

        // waits for the manager to report the status of that url
        private void WaitFor(string url, DownloadStatus status)
        {
            url = url.Split('?')[0];
            WaitUntil(() => mEvents.Any(n => n.FileUrl == url && n.Status == status), url + " " + status);
        }

        private void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        // the local file holds the server's bytes and no .tmp is left
        private void AssertDownloaded(string fileName)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(mServer.Folder, fileName)), File.ReadAllBytes(Path.Combine(mLocalFolder, fileName)));
            Assert.False(File.Exists(Path.Combine(mLocalFolder, fileName + ".tmp")));
        }
    }
}
