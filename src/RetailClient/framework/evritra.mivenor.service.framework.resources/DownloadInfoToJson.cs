using evritra.mivenor.service.framework.services.Download;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace evritra.mivenor.service.framework.resources
{
    /// <summary>
    /// This saves download lists as indented JSON. The paths point beside the executable until
    /// Initialize replaces them.
    /// </summary>
    public class DownloadInfoToJson : ISaveDownloadInfo
    {
        // saves come from several download threads at once
        private static readonly Object mFileLock = new Object();

        public string DownloadingPath { get; set; }

        public string DownloadedPath { get; set; }

        public DownloadInfoToJson()
        {
            DownloadingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloading.json");
            DownloadedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloaded.json");
        }

        public void Save(string path, IEnumerable<DownloadInfo> infos)
        {
            // The lock is static, so every instance serializes its reads and writes of both files.
            lock (mFileLock)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(infos, Formatting.Indented));
            }
        }

        public List<DownloadInfo> Load(string path)
        {
            lock (mFileLock)
            {
                if (!File.Exists(path))
                {
                    return new List<DownloadInfo>();
                }
                // An empty file deserializes to null rather than an empty list.
                return JsonConvert.DeserializeObject<List<DownloadInfo>>(File.ReadAllText(path));
            }
        }
    }
}
