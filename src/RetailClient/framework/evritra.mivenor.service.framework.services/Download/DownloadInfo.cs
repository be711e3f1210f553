using System;

namespace evritra.mivenor.service.framework.services.Download
{
    /// <summary>
    /// The whole object is saved to and loaded from the JSON lists, status and progress included.
    /// </summary>
    public class DownloadInfo
    {
        // raised when this download's transfer ends
        public event EventHandler<DownloadStatus> OnComplete;

        // address without its query, the key of the download queues
        public string FileUrl { get; set; }

        // full address, may be signed
        public string DownloadUrl { get; set; }

        // the name the resource service knows
        public string OriginalFileName { get; set; }

        public string FileName { get; set; }

        public string LocalPath { get; set; }

        // key of Configurations.FileSaveLocalPath
        public string FileType { get; set; }

        public string MD5 { get; set; }

        public bool UnZip { get; set; }

        public DownloadStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public DateTime CreateDateTime { get; set; }

        public long FileSize { get; set; }

        public long LocalFileSize { get; set; }

        public double Progress { get; set; }

        public string Speed { get; set; }

        public string NeedTakesTime { get; set; }

        public DownloadInfo()
        {
            // When an object is loaded from JSON, Json.NET sets this property after the
            // constructor runs, so the saved time replaces Now. DownloadThread starts the oldest
            // entries first.
            CreateDateTime = DateTime.Now;
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread; with no handlers nothing happens.
        /// </summary>
        public void FireComplete(DownloadStatus status)
        {
            var temp = OnComplete;
            if (temp != null)
            {
                temp(this, status);
            }
        }
    }
}
