using evritra.mivenor.service.common.log;
using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.common.webservices.Services;
using evritra.mivenor.service.framework.services.Download;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace evritra.mivenor.service.framework.resources
{
    public class ItemInfo
    {
        /// <summary>
        /// Static, so one Services object serves every instance; it is only used to fetch a fresh
        /// URL when the current link has expired.
        /// </summary>
        protected static Services _service = new Services();

        public event EventHandler<DownloadInfo> OnDownloadStatusChanged;

        public DownloadInfo DownloadInfo { get; private set; }

        public bool IsActive { get; private set; }

        protected FileDownloader mFileDownloader { get; set; }

        protected CancellationTokenSource mCancelTokenSource { get; set; }

        /// <summary>
        /// Stop sets this to true and Start resets it to false. Stop's wait loop runs only while
        /// this and IsActive are both true, so calling Start again ends that loop.
        /// </summary>
        public bool IsManualPause { get; set; }

        public string TempFileFullPath { get; private set; }

        public long totalSizeOfSec { get; set; }

        public bool IsDelete { get; set; }

        public string ProcessUrl { get; private set; }

        public ItemInfo(DownloadInfo info, EventHandler<DownloadInfo> callback)
            : this(info)
        {
            this.OnDownloadStatusChanged += callback;
        }

        public ItemInfo(DownloadInfo info)
        {
            this.mFileDownloader = new FileDownloader();
            this.ProcessUrl = info.DownloadUrl;
            this.DownloadInfo = info;
            if (string.IsNullOrEmpty(info.LocalPath))
            {
                // This writes into the caller's DownloadInfo object, and it must happen before
                // TempFileFullPath is built from LocalPath below.
                info.LocalPath = Configurations.FileSaveLocalPath[info.FileType];
            }
            if (!info.DownloadUrl.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
            {
                this.ProcessUrl = "http://" + info.DownloadUrl;
            }
            this.IsManualPause = false;
            this.IsDelete = false;
            this.IsActive = false;
            this.totalSizeOfSec = 0L;
            // The temp file sits next to the final file, for example "pack.zip" gets
            // "pack.zip.tmp".
            this.TempFileFullPath = Path.Combine(info.LocalPath, info.FileName + ".tmp");
        }

        public void Start()
        {
            this.IsManualPause = false;
            // IsActive is set before the task is queued, so a Stop call made right after Start
            // still waits and cancels.
            this.IsActive = true;
            // This first event is raised on the caller's thread; the later events come from the
            // background task.
            this.FireDownloadStatusChanged(DownloadStatus.Downloading);
            // A new token source is made for each run, so a cancel from an earlier Stop does not
            // carry over.
            this.mCancelTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew(delegate
            {
                try
                {
                    // PreventSleep is paired with RestoreSleep in the finally block, so sleep is
                    // restored even when the download throws.
                    SysSleepManagement.PreventSleep(false);
                    DownloadStatus downloadStatus = DownloadStatus.Downloading;
                    bool needUnzip;
                    if (this.Exists(out needUnzip))
                    {
                        LogHelper.LogInstance.Debug("File {0} already exists", this.DownloadInfo.FileName);
                        downloadStatus = DownloadStatus.AlreadyExists;
                        if (needUnzip)
                        {
                            // An archive that is already there is unzipped again, and
                            // AlreadyExists is then replaced by Succeed or UnzipFailed.
                            downloadStatus = (Rsd.Instance.Unzip(this.DownloadInfo) ? DownloadStatus.Succeed : DownloadStatus.UnzipFailed);
                        }
                    }
                    else
                    {
                        LogHelper.LogInstance.Debug("File {0} download start", this.DownloadInfo.DownloadUrl);
                        // Only the link that will actually be fetched is checked. A link with no
                        // expiry information counts as valid.
                        if (!this.ValidateDownloadUrl(this.ProcessUrl))
                        {
                            this.DownloadInfo.DownloadUrl = ItemInfo._service.UpdateResourceDownloadUrl(this.DownloadInfo.OriginalFileName);
                            this.ProcessUrl = this.DownloadInfo.DownloadUrl;
                        }
                        downloadStatus = this.mFileDownloader.DownloadFile(this, this.mCancelTokenSource);
                        // FireComplete gets the status from the downloader before any unzip, so it
                        // can see Unzip instead of the final result.
                        this.DownloadInfo.FireComplete(downloadStatus);
                        // When the downloader returns Unzip but UnZip is false, the status stays
                        // Unzip and is reported as it is.
                        if (downloadStatus == DownloadStatus.Unzip)
                        {
                            if (this.DownloadInfo.UnZip)
                            {
                                downloadStatus = (Rsd.Instance.Unzip(this.DownloadInfo) ? DownloadStatus.Succeed : DownloadStatus.UnzipFailed);
                            }
                        }
                    }
                    LogHelper.LogInstance.Debug("File {0} download finished, status: {1}", this.DownloadInfo.DownloadUrl, downloadStatus);
                    // The error message is set before the event fires, so handlers read the
                    // message that matches the status.
                    this.SetErrorMessage(downloadStatus);
                    this.FireDownloadStatusChanged(downloadStatus);
                }
                catch (Exception ex)
                {
                    LogHelper.LogInstance.Error(string.Format("Download file occur an exception: {0}", this.DownloadInfo.DownloadUrl), ex);
                    this.SetErrorMessage(DownloadStatus.DownloadExcepted);
                    this.FireDownloadStatusChanged(DownloadStatus.DownloadExcepted);
                }
                finally
                {
                    // Clearing IsActive here is what ends the polling loop in Stop.
                    this.IsActive = false;
                    SysSleepManagement.RestoreSleep();
                }
            });
        }

        public void Stop()
        {
            // Stop returns at once; the cancelling loop runs on its own task.
            Task.Factory.StartNew(delegate
            {
                this.IsManualPause = true;
                // The loop cancels again every 30 ms until the download task finishes or Start
                // resets IsManualPause. If no download is active, the loop exits without
                // cancelling.
                while (this.IsActive && this.IsManualPause)
                {
                    if (this.mCancelTokenSource != null)
                    {
                        this.mCancelTokenSource.Cancel();
                    }
                    Thread.Sleep(30);
                }
            });
        }

        public void FireDownloadStatusChanged(DownloadStatus currentStatus)
        {
            // The status is stored before the handlers run, and the handlers get this ItemInfo as
            // the sender.
            this.DownloadInfo.Status = currentStatus;
            if (this.OnDownloadStatusChanged != null)
            {
                this.OnDownloadStatusChanged(this, this.DownloadInfo);
            }
        }

        protected string GetFileName(string fileUrl)
        {
            // The text is split on backslash or slash and the last piece is returned, so
            // "a/b\c.zip" gives "c.zip". A trailing separator gives an empty string.
            string[] parts = Regex.Split(fileUrl, "\\\\|/");
            if (parts != null && parts.Length != 0)
            {
                return parts[parts.Length - 1];
            }
            return fileUrl;
        }

        /// <summary>
        /// Returns false only when an expiry time can be worked out and it has already passed. A
        /// null or empty URL, or a URL with no expires parameter, returns true.
        /// </summary>
        protected bool ValidateDownloadUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return true;
            }
            Match match = Regex.Match(url, "(?<key>expires=)(?<value>\\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // A value too large for int makes int.Parse throw. Inside Start this ends in the
                // catch block with DownloadExcepted.
                int expiresSeconds = int.Parse(match.Groups["value"].Value);
                match = Regex.Match(url, "(?<key>X-Amz-Date=)(?<value>[^&]+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // The compact X-Amz-Date form YYYYMMDDTHHMMSSZ is rewritten as
                    // YYYY-MM-DDTHH:MM:SSZ. Parsing a value that ends in Z gives local time, and
                    // ToUniversalTime turns it back into UTC.
                    DateTime signedTime = DateTime.Parse(Regex.Replace(match.Groups["value"].Value, "(.{4})()(.{2})()(.{2})(.)(.{2})()(.{2})()(.+)", "$1-$3-$5$6$7:$9:$11")).ToUniversalTime();
                    // Here "expires" counts seconds from the signing time, so expires=3600 means
                    // one hour after signing.
                    DateTime expiryTime = signedTime.AddSeconds(expiresSeconds);
                    LogHelper.LogInstance.Debug(string.Format("download link expries utc time: {0}, current utc time: {1}", expiryTime.ToString(), DateTime.UtcNow.ToString()));
                    return DateTime.UtcNow < expiryTime;
                }
                // Without a signing date, "expires" is read as an absolute count of seconds since
                // 1970-01-01 and compared with the current UTC time.
                return DateTime.UtcNow < new DateTime(1970, 1, 1).AddSeconds(expiresSeconds);
            }
            return true;
        }

        protected bool Exists(out bool needUnzip)
        {
            needUnzip = false;
            bool exists = GlobalFun.Exists(Path.Combine(this.DownloadInfo.LocalPath, this.DownloadInfo.FileName));
            // For unzip items there are two cases. If the archive is there, the file is reported
            // as existing and needUnzip is set. If not, a folder or file named after the archive
            // without its extension ("pack.zip" gives "pack") counts as already unpacked, and no
            // unzip is needed.
            if (this.DownloadInfo.UnZip)
            {
                if (exists)
                {
                    needUnzip = true;
                }
                else
                {
                    string path = Path.Combine(this.DownloadInfo.LocalPath, Path.GetFileNameWithoutExtension(this.DownloadInfo.FileName));
                    exists |= GlobalFun.Exists(path);
                }
            }
            return exists;
        }

        protected void SetErrorMessage(DownloadStatus status)
        {
            // Statuses not listed here, Succeed among them, leave any earlier ErrorMessage
            // unchanged.
            switch (status)
            {
                case DownloadStatus.RenameFailed:
                    this.DownloadInfo.ErrorMessage = "Rename failed.";
                    return;
                case DownloadStatus.DownloadExcepted:
                case DownloadStatus.CheckMd5Failed:
                case DownloadStatus.FileNotExisted:
                case DownloadStatus.WriteFileFailed:
                case DownloadStatus.Abort:
                    this.DownloadInfo.ErrorMessage = "Download failed";
                    return;
                case DownloadStatus.UnzipFailed:
                    this.DownloadInfo.ErrorMessage = "Decompress failed";
                    return;
                case DownloadStatus.Md5Invalid:
                    this.DownloadInfo.ErrorMessage = "MD5 check failed";
                    return;
                case DownloadStatus.NoEnoughSpace:
                    this.DownloadInfo.ErrorMessage = "Not enough space.";
                    return;
                case DownloadStatus.ResourceNotExisted:
                    this.DownloadInfo.ErrorMessage = "Resource doesn't exist.";
                    return;
            }
        }
    }
}
