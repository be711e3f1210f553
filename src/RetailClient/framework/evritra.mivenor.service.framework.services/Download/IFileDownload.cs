using System;
using System.Collections.Generic;

namespace evritra.mivenor.service.framework.services.Download
{
    public interface IFileDownload
    {
        event EventHandler<DownloadInfo> OnDownloadStatusChanged;

        event EventHandler<RemoteDownloadStatusEventArgs> OnRemoteDownloadStatusChanged;

        Dictionary<DownloadInfoType, List<DownloadInfo>> Load();

        void Initialize(ISaveDownloadInfo saveMode, string downloadingPath, string downloadedPath);

        void Add(DownloadInfo resource);

        void AddAuto(DownloadInfo resource);

        void AddAuto(List<DownloadInfo> resources);

        void ReStart(string url);

        void Stop(string url);

        void Stop();

        void Delete(string url);

        string GetFilePath(string url);

        bool GetFileSize(string url, out long filesize);
    }
}
