using evritra.mivenor.service.framework.resources;
using evritra.mivenor.service.framework.services.Download;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            Assert.Empty(Directory.GetFiles(mLocalFolder));

            // a download deleted while running is not saved as downloaded
            var saved = Manager.Load().SelectMany(n => n.Value).Select(n => n.FileUrl).ToList();
            Assert.DoesNotContain(waiting.FileUrl, saved);
            Assert.DoesNotContain(downloading.FileUrl, saved);
            Assert.DoesNotContain(downloaded.FileUrl, saved);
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
