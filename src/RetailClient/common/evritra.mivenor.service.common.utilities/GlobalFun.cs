using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace evritra.mivenor.service.common.utilities
{
    public static class GlobalFun
    {
        /// <summary>
        /// GB is the largest unit, so bigger sizes stay in GB, e.g. 2 TB gives 2048GB.
        /// </summary>
        private static readonly string[] mSizeUnits = { "B", "KB", "MB", "GB" };

        // file or folder
        public static bool Exists(string path)
        {
            // A null or empty path gives false instead of throwing.
            return !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));
        }

        public static void TryDeleteFile(string path)
        {
            try
            {
                // Any failure is ignored. A file that does not exist is not an error for
                // File.Delete.
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        public static void DeleteDirectory(string path)
        {
            // This deletes recursively and throws when the folder does not exist.
            Directory.Delete(path, true);
        }

        // remote size from a HEAD request
        public static bool GetFileSize(string url, out long fileSize)
        {
            // The size stays 0 when the request fails.
            fileSize = 0L;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length, and the method still
                    // returns true.
                    fileSize = response.ContentLength;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool MD5Check(string path, string md5)
        {
            using (MD5 hash = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // This is the hex digest without dashes; the comparison ignores case, so an md5 in
                // lower case still matches.
                string fileMd5 = BitConverter.ToString(hash.ComputeHash(fs)).Replace("-", string.Empty);
                return string.Equals(fileMd5, md5, StringComparison.OrdinalIgnoreCase);
            }
        }

        // move source to target, replacing target
        public static void FileRename(string source, string target)
        {
            // File.Move throws when the target exists, so the old target is removed first.
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(source, target);
        }

        public static string ConvertLong2String(long bytes, string format)
        {
            double size = bytes;
            int unit = 0;
            // For example, 1536 bytes: 1536 / 1024 = 1.5, unit KB, so format "0.0" gives "1.5KB".
            while (size >= 1024 && unit < mSizeUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString(format) + mSizeUnits[unit];
        }
    }
}
