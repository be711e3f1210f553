using System;

namespace evritra.mivenor.service.framework.services.Download
{
    public class RemoteDownloadStatusEventArgs : EventArgs
    {
        public string FileUrl { get; private set; }

        public DownloadStatus Status { get; private set; }

        public RemoteDownloadStatusEventArgs(string fileUrl, DownloadStatus status)
        {
            FileUrl = fileUrl;
            Status = status;
        }
    }
}
