using evritra.mivenor.service.common.log;
using evritra.mivenor.service.framework.services.Download;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace evritra.mivenor.service.framework.resources
{
    /// <summary>
    /// Lists are read through FileDownloadManager.Instance.SaveMode, so only Initialize on that
    /// instance changes which files are used.
    /// </summary>
    public class Rsd
    {
        private static readonly Rsd mInstance = new Rsd();

        public static Rsd Instance
        {
            get
            {
                return mInstance;
            }
        }

        public List<DownloadInfo> LoadDownloadingResources()
        {
            // The first access to Instance creates the manager and starts its worker thread.
            ISaveDownloadInfo saveMode = FileDownloadManager.Instance.SaveMode;
            return saveMode.Load(saveMode.DownloadingPath);
        }

        public List<DownloadInfo> LoadDownloadedResources()
        {
            ISaveDownloadInfo saveMode = FileDownloadManager.Instance.SaveMode;
            return saveMode.Load(saveMode.DownloadedPath);
        }

        // local path of a downloaded resource, the folder when it was unzipped
        public string LoadResource(string url)
        {
            // Saved entries are keyed by the address without its query, so the query is dropped
            // before the lookup.
            url = url.Split('?')[0];

            // The file is loaded on every call. When a FileUrl is listed twice, the first match
            // wins.
            DownloadInfo info = LoadDownloadedResources().Find(n => n.FileUrl == url);
            if (info == null)
            {
                return null;
            }

            if (info.UnZip)
            {
                // For example, LocalPath "C:\data" and FileName "pack.zip" give "C:\data\pack".
                return Path.Combine(info.LocalPath, Path.GetFileNameWithoutExtension(info.FileName));
            }
            return Path.Combine(info.LocalPath, info.FileName);
        }

        // extract LocalPath/FileName into LocalPath/<FileName without extension>, then delete the zip
        public bool Unzip(DownloadInfo info)
        {
            string zipPath = Path.Combine(info.LocalPath, info.FileName);
            try
            {
                // ExtractToDirectory throws when an extracted file already exists, which returns
                // false. The zip is deleted only after extraction succeeds.
                ZipFile.ExtractToDirectory(zipPath, Path.Combine(info.LocalPath, Path.GetFileNameWithoutExtension(info.FileName)));
                File.Delete(zipPath);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.LogInstance.Error(string.Format("unzip file {0} occur an exception", zipPath), e);
                return false;
            }
        }
    }
}
