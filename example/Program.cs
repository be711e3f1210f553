using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.framework.resources;
using evritra.mivenor.service.framework.services.Download;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace Example
{
    public static class Program
    {
        // Usage: Example <save folder> <resource service address> <url>...
        public static int Main(string[] args)
        {
            // All three arguments are required: the save folder, the service address and at least
            // one url.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <save folder> <resource service address> <url>...");
                return 1;
            }

            string saveFolder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(saveFolder);
            // Services builds its request from this address, so it is set before any download is
            // queued.
            Configurations.ResourceServiceUrl = args[1];
            string[] urls = args.Skip(2).ToArray();

            IFileDownload downloader = FileDownloadManager.Instance;
            // This replaces the default save mode, so both JSON lists live in the save folder
            // instead of beside the executable.
            downloader.Initialize(new DownloadInfoToJson(), Path.Combine(saveFolder, "Downloading.json"), Path.Combine(saveFolder, "Downloaded.json"));

            // pick up what an earlier run saved
            downloader.Load();

            // Filled from handler threads and keyed by FileUrl, the url without its query, which
            // is the same key the download queues use.
            ConcurrentDictionary<string, DownloadStatus> statuses = new ConcurrentDictionary<string, DownloadStatus>();
            // Handlers are started with BeginInvoke, so this can run on several pool threads at
            // once.
            downloader.OnDownloadStatusChanged += (sender, e) =>
            {
                statuses[e.FileUrl] = e.Status;
                Console.WriteLine("{0}: {1}, {2}/{3} bytes, {4} {5}", e.FileName, e.Status, e.LocalFileSize, e.FileSize, e.Speed, e.ErrorMessage);
            };

            downloader.AddAuto(urls.Select(url => new DownloadInfo
            {
                FileUrl = url.Split('?')[0],
                DownloadUrl = url,
                FileName = Path.GetFileName(new Uri(url).LocalPath),
                OriginalFileName = Path.GetFileName(new Uri(url).LocalPath),
                LocalPath = saveFolder
            }).ToList());

            // wait until each download has ended
            DownloadStatus status;
            // A url with no status yet still counts as pending. Any status other than Waitting or
            // Downloading ends the wait, errors included.
            while (urls.Any(url => !statuses.TryGetValue(url.Split('?')[0], out status) || status == DownloadStatus.Waitting || status == DownloadStatus.Downloading))
            {
                Thread.Sleep(200);
            }

            foreach (string url in urls)
            {
                // GetFilePath drops the query itself and returns null when the url is not listed
                // in Downloaded.json.
                Console.WriteLine("{0} -> {1}", url, downloader.GetFilePath(url));
            }
            return 0;
        }
    }
}
