/*
 * Queues file downloads keyed by URL and lets a background polling thread run up to five of them
 * at once. The poller moves an item from the waiting map to the downloading map when it starts it.
 * Each ItemInfo reports status changes back through FireTaskDownloadStatusChanged, which moves
 * finished items to the downloaded map, moves failed or stopped ones back to waiting, saves both
 * lists through SaveMode and notifies subscribers. DownloadInfos holds every unfinished item,
 * waiting or downloading. Add, AddAuto, ReStart, Stop and Delete change the maps under SyncLock,
 * and the static KeepRunning switch, cleared by Stop(), decides whether the poller starts
 * anything.
 */
using Download = evritra.mivenor.service.framework.services.Download;
using evritra.mivenor.service.framework.services;
using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.common.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace evritra.mivenor.service.framework.resources
{
    public class FileDownloadManager : Download.IFileDownload
    {
        /// <summary>
        /// Items queued but not yet started, keyed by FileUrl; items that fail or stop come back
        /// here.
        /// </summary>
        private ConcurrentDictionaryWrapper<string, ItemInfo> WattingDownloadTasks;
        /// <summary>
        /// Items the poller has started; DownloadingCount reads its size.
        /// </summary>
        private ConcurrentDictionaryWrapper<string, ItemInfo> DownloadingTasks;
        /// <summary>
        /// Finished items, filled by Load and by the completion branch, and saved to
        /// DownloadedPath.
        /// </summary>
        private ConcurrentDictionaryWrapper<string, Download.DownloadInfo> DownloadedTasks;

        /// <summary>
        /// The polling thread; StartDownloading creates it only while this is null.
        /// </summary>
        private Thread mDownloadingThread;

        public event EventHandler<Download.DownloadInfo> OnDownloadStatusChanged;
        public event EventHandler<Download.RemoteDownloadStatusEventArgs> OnRemoteDownloadStatusChanged;

        /// <summary>
        /// Static, so every instance shares it. While false, the poller starts nothing new. It is
        /// volatile so the poller thread sees changes made on other threads.
        /// </summary>
        private static volatile bool KeepRunning = true;

        // 锁
        private static Object mInstanceLock = new Object();

        /// <summary>
        /// Singleton
        /// </summary>
        private static FileDownloadManager _FileDownloadManager = null;
        /// <summary>
        /// The outer null check skips the lock once the instance exists; the inner one keeps two
        /// threads that both saw null from each creating an instance.
        /// </summary>
        public static FileDownloadManager Instance
        {
            get
            {
                if (_FileDownloadManager == null)
                {
                    lock (mInstanceLock)
                    {
                        if (_FileDownloadManager == null)
                        {
                            _FileDownloadManager = new FileDownloadManager();
                        }
                    }
                }
                return _FileDownloadManager;
            }
        }

        public readonly Object SyncLock = new Object();

        public ConcurrentDictionaryWrapper<string, ItemInfo> DownloadInfos { get; private set; }

        public Download.ISaveDownloadInfo SaveMode { get; private set; }

        /// <summary>
        /// The poller starts a new item only while fewer than this many are downloading.
        /// </summary>
        private int MaxDownloadingCount = 5;

        public int DownloadingCount
        {
            get
            {
                return DownloadingTasks.Count;
            }
        }

        /// <summary>
        /// Starts the polling thread at once, so items added later begin without any further call.
        /// </summary>
        public FileDownloadManager()
        {
            WattingDownloadTasks = new ConcurrentDictionaryWrapper<string, ItemInfo>();
            DownloadingTasks = new ConcurrentDictionaryWrapper<string, ItemInfo>();
            DownloadInfos = new ConcurrentDictionaryWrapper<string, ItemInfo>();
            DownloadedTasks = new ConcurrentDictionaryWrapper<string, Download.DownloadInfo>();

            // default save to json file
            SaveMode = new DownloadInfoToJson();

            // start download thread
            StartDownloading();
        }

        /// <summary>
        /// Loads both saved lists. The downloading list is filed under the Waitting key, and the
        /// downloaded list also refills DownloadedTasks by FileUrl. Any exception gives null
        /// instead of a partial result.
        /// </summary>
        public Dictionary<Download.DownloadInfoType, List<Download.DownloadInfo>> Load()
        {
            try
            {
                Dictionary<Download.DownloadInfoType, List<Download.DownloadInfo>> resoucePaths = new Dictionary<Download.DownloadInfoType, List<Download.DownloadInfo>>();

                List<Download.DownloadInfo> downloadedInfos = Rsd.Instance.LoadDownloadedResources();
                List<Download.DownloadInfo> downloadingInfos = Rsd.Instance.LoadDownloadingResources();

                resoucePaths.Add(Download.DownloadInfoType.Waitting, downloadingInfos);
                resoucePaths.Add(Download.DownloadInfoType.Downloaded, downloadedInfos);

                // update DownloadedTasks
                if (downloadedInfos != null)
                {
                    downloadedInfos.ForEach(n =>
                    {
                        DownloadedTasks.AddOrUpdate(n.FileUrl, n);
                    });
                }

                return resoucePaths;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the default JSON saver and its paths; saves made before this call go through
        /// the default DownloadInfoToJson instance.
        /// </summary>
        public void Initialize(Download.ISaveDownloadInfo saveMode, string downloadingPath, string downloadedPath)
        {
            SaveMode = saveMode;
            SaveMode.DownloadingPath = downloadingPath;
            SaveMode.DownloadedPath = downloadedPath;
        }

        public void StartDownloading()
        {
            if (mDownloadingThread == null)
            {
                mDownloadingThread = new Thread(new ThreadStart(DownloadThread));
                mDownloadingThread.IsBackground = true;
                mDownloadingThread.Start();
            }
        }

        /// <summary>
        /// Unlike AddAuto, this does not set KeepRunning, so after Stop() the item waits until
        /// AddAuto or ReStart turns the poller back on.
        /// </summary>
        public void Add(Download.DownloadInfo resource)
        {
            lock (SyncLock)
            {
                ItemInfo itemInfo = DownloadInfos.Get(resource.FileUrl);
                ItemInfo tempInfo = null;
                if (itemInfo == null)
                {
                    // add to watting queue
                    ItemInfo temp = new ItemInfo(resource, FireTaskDownloadStatusChanged);
                    DownloadInfos.AddOrUpdate(resource.FileUrl, temp);
                    WattingDownloadTasks.AddOrUpdate(resource.FileUrl, temp);
                }
                else
                {
                    // add back to watting queue
                    tempInfo = WattingDownloadTasks.Get(resource.FileUrl);
                    // A known URL that is already downloading is left untouched; only a waiting
                    // item gets its FileType and MD5 refreshed.
                    if (tempInfo != null)
                    {
                        UpdateDownloadInfo(tempInfo.DownloadInfo, resource);
                    }
                }

                // only fire UI to show that it's waiting
                tempInfo = WattingDownloadTasks.Get(resource.FileUrl);
                if (tempInfo != null)
                {
                    // Reports the waiting item's current status again so listeners can show it as
                    // queued.
                    tempInfo.FireDownloadStatusChanged(tempInfo.DownloadInfo.Status);
                }
            }
        }

        /// <summary>
        /// Also clears the item's error message and reports Waitting, but only when the status
        /// differs, which avoids a repeat notification.
        /// </summary>
        public void AddAuto(Download.DownloadInfo resource)
        {
            KeepRunning = true;

            lock (SyncLock)
            {
                ItemInfo itemInfo = DownloadInfos.Get(resource.FileUrl);
                ItemInfo tempInfo = null;
                if (itemInfo == null)
                {
                    // add to watting queue
                    ItemInfo temp = new ItemInfo(resource, FireTaskDownloadStatusChanged);
                    DownloadInfos.AddOrUpdate(resource.FileUrl, temp);
                    WattingDownloadTasks.AddOrUpdate(resource.FileUrl, temp);
                }

                tempInfo = WattingDownloadTasks.Get(resource.FileUrl);
                if (tempInfo != null)
                {
                    // add back to watting queue
                    UpdateDownloadInfo(tempInfo.DownloadInfo, resource);

                    // set error message
                    tempInfo.DownloadInfo.ErrorMessage = string.Empty;

                    // only imediately show when different status
                    if (tempInfo.DownloadInfo.Status != Download.DownloadStatus.Waitting)
                    {
                        tempInfo.FireDownloadStatusChanged(Download.DownloadStatus.Waitting);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty list returns early and leaves KeepRunning as it was. Unlike the
        /// single-item form, this one saves both lists once after the loop.
        /// </summary>
        public void AddAuto(List<Download.DownloadInfo> resources)
        {
            if (resources == null || resources.Count == 0)
            {
                return;
            }

            KeepRunning = true;

            lock (SyncLock)
            {
                ItemInfo tempInfo = null;

                foreach (var resource in resources)
                {
                    if (!DownloadInfos.ContainsKey(resource.FileUrl))
                    {
                        // add to watting queue
                        ItemInfo temp = new ItemInfo(resource, FireTaskDownloadStatusChanged);
                        DownloadInfos.AddOrUpdate(resource.FileUrl, temp);
                        WattingDownloadTasks.AddOrUpdate(resource.FileUrl, temp);
                    }

                    tempInfo = WattingDownloadTasks.Get(resource.FileUrl);
                    if (tempInfo != null)
                    {
                        // add back to watting queue
                        UpdateDownloadInfo(tempInfo.DownloadInfo, resource);

                        // set error message
                        tempInfo.DownloadInfo.ErrorMessage = string.Empty;

                        // only imediately show when different status
                        if (tempInfo.DownloadInfo.Status != Download.DownloadStatus.Waitting)
                        {
                            tempInfo.FireDownloadStatusChanged(Download.DownloadStatus.Waitting);
                        }
                    }
                }

                // save infos
                SaveDownloadInfos();
            }
        }

        public void ReStart(string url)
        {
            url = url.Split('?')[0];
            KeepRunning = true;

            lock (SyncLock)
            {
                // Only items in the waiting queue are re-announced as Waitting; running or unknown
                // URLs are ignored.
                ItemInfo tempInfo = WattingDownloadTasks.Get(url);
                if (tempInfo != null)
                {
                    tempInfo.DownloadInfo.ErrorMessage = string.Empty;
                    tempInfo.FireDownloadStatusChanged(Download.DownloadStatus.Waitting);
                }
            }
        }

        public void Stop(string url)
        {
            url = url.Split('?')[0];

            lock (SyncLock)
            {
                ItemInfo itemInfo = DownloadingTasks.Get(url);
                if (itemInfo != null)
                {
                    // Only an active download is stopped; its status report then moves it back to
                    // waiting through FireTaskDownloadStatusChanged.
                    itemInfo.Stop();
                }
            }
        }

        public void Stop()
        {
            // Cleared before stopping the active items, so the poller cannot start a waiting item
            // in the meantime; waiting items stay queued.
            KeepRunning = false;

            lock (SyncLock)
            {
                foreach (var item in DownloadingTasks.GetValues())
                {
                    item.Stop();
                }
            }
        }

        public void Delete(string url)
        {
            url = url.Split('?')[0];

            lock (SyncLock)
            {
                ItemInfo itemInfo = DownloadInfos.Get(url);
                ItemInfo waittingInfo = WattingDownloadTasks.Get(url);
                ItemInfo downloadingInfo = DownloadingTasks.Get(url);
                Download.DownloadInfo downloadedInfo = DownloadedTasks.Get(url);
                if (itemInfo != null)
                {
                    // A waiting item is removed at once, together with its temp file, and the
                    // remaining unfinished list is saved.
                    if (waittingInfo != null)
                    {
                        // clear temp file
                        TryRemoveDownloadingFile(waittingInfo.TempFileFullPath);

                        waittingInfo.DownloadInfo.Status = Download.DownloadStatus.Deleted;

                        WattingDownloadTasks.Remove(url);
                        DownloadInfos.Remove(url);

                        var downloadingInfos = DownloadInfos.GetValues().Select(n => n.DownloadInfo);

                        SaveMode.Save(SaveMode.DownloadingPath, downloadingInfos);

                        FireTaskDownloadStatusChanged(waittingInfo, waittingInfo.DownloadInfo);
                    }
                    else if (downloadingInfo != null)
                    {
                        // A running item is only flagged and stopped;
                        // FireTaskDownloadStatusChanged removes it and its temp file when it
                        // reports. Stop takes SyncLock again, which works because Monitor locks
                        // are reentrant.
                        downloadingInfo.IsDelete = true;
                        Stop(url);
                    }
                }

                // delete file
                if (downloadedInfo != null)
                {
                    // Runs separately from the branches above, so a URL that is also in the
                    // downloaded map loses its output file or folder too.
                    TryRemoveDownloadedFile(downloadedInfo);

                    DownloadedTasks.Remove(url);
                    downloadedInfo.Status = Download.DownloadStatus.Deleted;
                    // The downloaded entry has no queued ItemInfo, so a new wrapper is made just
                    // to carry the notification.
                    FireTaskDownloadStatusChanged(new ItemInfo(downloadedInfo), downloadedInfo);
                }
            }
        }

        /// <summary>
        /// Only FileType and MD5 are taken from a re-added resource; progress, status and paths are
        /// kept.
        /// </summary>
        private void UpdateDownloadInfo(Download.DownloadInfo target, Download.DownloadInfo source)
        {
            target.FileType = source.FileType;
            target.MD5 = source.MD5;
        }

        /// <summary>
        /// Callback that every queued ItemInfo is given. It moves the item between maps according
        /// to the reported status, saves, and then notifies listeners.
        /// </summary>
        private void FireTaskDownloadStatusChanged(object sender, Download.DownloadInfo e)
        {
            ItemInfo itemInfo = sender as ItemInfo;

            try
            {
                // remove from downloading queue
                if ((e.Status == Download.DownloadStatus.Success) ||
                    (e.Status == Download.DownloadStatus.Unzipped) ||
                    (e.Status == Download.DownloadStatus.UpdatingFinished) ||
                    (itemInfo.IsDelete))
                {
                    lock (SyncLock)
                    {
                        // add to downloaded queue
                        if ((DownloadedTasks.Get(e.FileUrl) == null || (!GlobalFun.Exists(GetFilePath(e.FileUrl)))) && !itemInfo.IsDelete)
                        {
                            DownloadedTasks.AddOrUpdate(e.FileUrl, e);
                        }

                        // remove from download queue
                        DownloadingTasks.Remove(e.FileUrl);
                        // Leaving DownloadInfos drops the item from the saved unfinished list.
                        DownloadInfos.Remove(e.FileUrl);
                    }

                    if (itemInfo.IsDelete)
                    {
                        // A deleted item is reported as Deleted whatever status it finished with.
                        e.Status = Download.DownloadStatus.Deleted;

                        // clear temp file
                        TryRemoveDownloadingFile(itemInfo.TempFileFullPath);
                    }
                }
                // update status to waitting queue
                else if ((e.Status != Download.DownloadStatus.Downloading) &&
                    (e.Status != Download.DownloadStatus.Waitting) &&
                    (e.Status != Download.DownloadStatus.Deleted))
                {
                    // Any status other than Downloading, Waitting or Deleted, such as a failure or
                    // a stop, sends the item back to the waiting queue.
                    lock (SyncLock)
                    {
                        // change status to waitting queue
                        ItemInfo temp = DownloadingTasks.Get(e.FileUrl);
                        if (temp != null)
                        {
                            WattingDownloadTasks.AddOrUpdate(e.FileUrl, temp);
                            DownloadingTasks.Remove(e.FileUrl);
                        }
                    }
                }

                // save infos
                SaveDownloadInfos();
            }
            catch (Exception)
            {

            }

            // Runs even when the bookkeeping above threw, since those exceptions are swallowed.
            DownloadStatusChanged(ref e);
        }

        /// <summary>
        /// Each subscriber is called asynchronously with a null sender; remote subscribers get only
        /// the URL and status.
        /// </summary>
        private void DownloadStatusChanged(ref Download.DownloadInfo e)
        {
            var statusChanged = OnDownloadStatusChanged;
            if (statusChanged != null)
            {
                foreach (var del in statusChanged.GetInvocationList())
                {
                    ((EventHandler<Download.DownloadInfo>)del).BeginInvoke(null, e, null, null);
                    // Waits 100 ms after starting each handler, so the reporting thread is held up
                    // 100 ms per subscriber.
                    Thread.Sleep(100);
                }
            }

            var remoteStatusChanged = OnRemoteDownloadStatusChanged;
            if (remoteStatusChanged != null)
            {
                foreach (var del in remoteStatusChanged.GetInvocationList())
                {
                    ((EventHandler<Download.RemoteDownloadStatusEventArgs>)del).BeginInvoke(
                        null,
                        new Download.RemoteDownloadStatusEventArgs(e.FileUrl, e.Status),
                        null,
                        null);
                    Thread.Sleep(100);
                }
            }
        }

        private void DownloadThread()
        {
            while (true)
            {
                // Polls every 100 ms and starts at most one item per pass.
                if (KeepRunning && WattingDownloadTasks != null && WattingDownloadTasks.Count > 0)
                {
                    if (DownloadingCount < MaxDownloadingCount)
                    {
                        // Picks the oldest item by CreateDateTime among those that are Waitting
                        // and not active.
                        ItemInfo temp = WattingDownloadTasks.
                            GetValues().
                            OrderBy(n => n.DownloadInfo.CreateDateTime).
                            Where(n => n.DownloadInfo.Status == Download.DownloadStatus.Waitting && !n.IsActive).FirstOrDefault();

                        if (temp != null && !string.IsNullOrEmpty(temp.DownloadInfo.FileUrl))
                        {
                            // Added to the downloading map before removal from waiting so
                            // DownloadingCount counts it before Start runs.
                            DownloadingTasks.AddOrUpdate(temp.DownloadInfo.FileUrl, temp);
                            WattingDownloadTasks.Remove(temp.DownloadInfo.FileUrl);

                            temp.Start();
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        private void TryRemoveDownloadingFile(string path)
        {
            GlobalFun.TryDeleteFile(path);
        }

        private void TryRemoveDownloadedFile(Download.DownloadInfo info)
        {
            try
            {
                if (info.UnZip)
                {
                    // An unzipped file is removed as the folder named after it, for example
                    // "pack.zip" under LocalPath removes LocalPath\pack.
                    GlobalFun.DeleteDirectory(Path.Combine(info.LocalPath, Path.GetFileNameWithoutExtension(info.FileName)));
                }
                else
                {
                    File.Delete(Path.Combine(info.LocalPath, info.FileName));
                }
            }
            catch (Exception e)
            {
                LogHelper.LogInstance.Error("delete file/folder occur an exception", e);
            }
        }

        private void SaveDownloadInfos()
        {
            // Every unfinished item, waiting or running, goes to DownloadingPath; finished ones go
            // to DownloadedPath.
            List<ItemInfo> downloadingInfos = DownloadInfos.GetValues();
            List<Download.DownloadInfo> downloadedInfos = DownloadedTasks.GetValues();

            var downloading = downloadingInfos.Select(n => n.DownloadInfo);

            SaveMode.Save(SaveMode.DownloadingPath, downloading);

            SaveMode.Save(SaveMode.DownloadedPath, downloadedInfos);
        }

        public string GetFilePath(string url)
        {
            return Rsd.Instance.LoadResource(url);
        }


        public bool GetFileSize(string url, out long filesize)
        {
            return GlobalFun.GetFileSize(url, out filesize);
        }

    }
}
