using System.Collections.Generic;

namespace evritra.mivenor.service.framework.services.Download
{
    public interface ISaveDownloadInfo
    {
        string DownloadingPath { get; set; }

        string DownloadedPath { get; set; }

        void Save(string path, IEnumerable<DownloadInfo> infos);

        List<DownloadInfo> Load(string path);
    }
}
