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
            DateTime end = DateTime.Now + Timeout;
            while (!mEvents.Any(n => n.FileUrl == url && n.Status == status))
            {
                Assert.True(DateTime.Now < end, string.Format("{0} never reached {1}", url, status));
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
