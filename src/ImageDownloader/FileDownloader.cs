/*
 * Downloads one remote file into a temp file that can be resumed, making up to three tries, and
 * then verifies the file and renames it. DownloadFile first runs CheckBeforeDownload, which can
 * end the job early: the size cannot be fetched, the disk is too full, or the temp file is already
 * complete. After that, each try sends a ranged GET starting at the current LocalFileSize and
 * appends the response body to the temp file. Progress goes into the shared ItemInfo: the read
 * loop adds to totalSizeOfSec and LocalFileSize, and a one-second timer turns totalSizeOfSec into
 * speed and time-left text under lockerSpeed. Once a try brings the temp file to FileSize,
 * CheckAfterDownload runs the MD5 check and moves the file to LocalPath/FileName.
 */
using Download = evritra.mivenor.service.framework.services.Download;
using evritra.mivenor.service.framework.services;
using evritra.mivenor.service.common.log;
using evritra.mivenor.service.common.utilities;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace evritra.mivenor.service.framework.resources
{
    public class FileDownloader
    {
        /// <summary>
        /// Serializes SpeedTimer callbacks, which the thread-pool timer can run at the same time if
        /// one tick runs late.
        /// </summary>
        private object lockerSpeed = new object();

        /// <summary>
        /// Upper limit on the buffer length GetBuffers returns.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 1024000;
        private const int SMALL_ZIP_FILE_SIZE = 51200;
        /// <summary>
        /// Extra bytes GetBuffers adds to a small file's size when sizing its buffers.
        /// </summary>
        private const int OVERFLOW_GUARD_LENGTH = 12288;
        /// <summary>
        /// Chunks of this many bytes or more are written with BeginWrite instead of a blocking
        /// Write.
        /// </summary>
        private const int MAX_SDU_SIZE = 20480;
        /// <summary>
        /// Size of each read chunk, of both read buffers, and of the FileStream's internal buffer.
        /// </summary>
        private const int MAX_BUFFER_LEN = 1024;

        public Download.DownloadStatus DownloadFile(ItemInfo info, CancellationTokenSource tokenSource)
        {
            if (tokenSource.IsCancellationRequested)
            {
                // A cancellation seen before any work maps to UserManuallyStop when IsManualPause
                // is set, otherwise to UserAutoStop.
                return info.IsManualPause ? Download.DownloadStatus.UserManuallyStop : Download.DownloadStatus.UserAutoStop;
            }

            // set initial status
            Download.DownloadStatus status = info.DownloadInfo.Status;

            // check before download
            if (!CheckBeforeDownload(info, ref status))
            {
                // Holds whatever CheckBeforeDownload set; Success here means the temp file was
                // already complete and has been renamed without any request.
                return status;
            }

            HttpWebRequest request = null;

            // Three tries, with i from 1 to 3. A try that ends short of FileSize for any reason
            // (exception, cancellation or end of stream) moves on to the next one, which resumes
            // from the LocalFileSize synced at the end of the previous try.
            for (int i = 1; i < 4; i++)
            {
                LogHelper.LogInstance.Info(string.Format("Downloading file {0} - try {1}", info.DownloadInfo.FileName, i));

                request = (HttpWebRequest)WebRequest.Create(info.ProcessUrl);
                request.Method = "GET";

                // seek file
                request.AddRange(info.DownloadInfo.LocalFileSize);

                // OpenOrCreate keeps the bytes from earlier runs so they can be resumed,
                // FileShare.None keeps other openers out while writing, and the final true opens
                // the file for asynchronous I/O, which BeginWrite uses.
                using (FileStream fs = new FileStream(info.TempFileFullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, MAX_BUFFER_LEN, true))
                {
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // the server ignored the range and sends the whole file: start the file over
                            if (response.StatusCode != HttpStatusCode.PartialContent)
                            {
                                fs.SetLength(0);
                                info.DownloadInfo.LocalFileSize = 0;
                            }
                            // Writing starts at the end of the file, so new bytes follow those
                            // kept from before; after SetLength(0) the end is byte 0.
                            fs.Seek(0, SeekOrigin.End);

                            using (Stream readStream = response.GetResponseStream())
                            {
                                // 240,000 ms, so a read that waits four minutes without data fails
                                // and lands in the catch blocks.
                                readStream.ReadTimeout = 240000;

                                // Two buffers let the next read fill one while the other may still
                                // be held by a pending BeginWrite; currentBufferIndex flips
                                // between 0 and 1 after each asynchronous write.
                                byte[][] buffers = new byte[][] { new byte[MAX_BUFFER_LEN], new byte[MAX_BUFFER_LEN] };
                                int currentBufferIndex = 0;
                                int bytessize;
                                int totalLength = 0;

                                int currentBufferCapacity = buffers[currentBufferIndex].Length;

                                // Fires at once and then every 1000 ms with info as state, so each
                                // tick sees the bytes of roughly one second.
                                Timer speedTimer = new Timer(SpeedTimer, info, 0, 1000);

                                // Starts signaled so the first WaitOne passes. It is reset before
                                // each BeginWrite and set again by EndWrite.
                                ManualResetEvent writeFinishEvent = new ManualResetEvent(true);

                                AsyncStreamInfo objectState = new AsyncStreamInfo(fs, writeFinishEvent);

                                AsyncCallback writeComplete = new AsyncCallback(EndWrite);

                                // download start
                                while (!tokenSource.IsCancellationRequested && (bytessize = readStream.Read(buffers[currentBufferIndex], 0, MAX_BUFFER_LEN)) > 0)
                                {
                                    // Counted when the bytes arrive, before they are written;
                                    // after the try it is replaced by the real file length.
                                    info.DownloadInfo.LocalFileSize += bytessize;
                                    info.totalSizeOfSec += bytessize;
                                    totalLength += bytessize;

                                    // Blocks until any pending asynchronous write has finished, so
                                    // appends reach the file in the order they were read.
                                    writeFinishEvent.WaitOne();

                                    // Chunks below MAX_SDU_SIZE (20,480 bytes) go through a
                                    // blocking Write on this thread.
                                    if (bytessize < MAX_SDU_SIZE)
                                    {
                                        fs.Write(buffers[currentBufferIndex], 0, bytessize);
                                    }
                                    else
                                    {
                                        writeFinishEvent.Reset();
                                        fs.BeginWrite(buffers[currentBufferIndex], 0, bytessize, writeComplete, objectState);
                                        currentBufferIndex ^= 1;
                                    }
                                }

                                speedTimer.Dispose();
                            }
                        } // response closed
                    }
                    catch (WebException webE)
                    {
                        // ProtocolError means the server answered with an error status: 404 maps
                        // to FileNotFound and every other code maps to ProtocolIssue.
                        if (webE.Status == WebExceptionStatus.ProtocolError)
                        {
                            LogHelper.LogInstance.Error("File download occur a web exception - ProtocolError", webE);
                            if (((webE.Response as HttpWebResponse).StatusCode != HttpStatusCode.NotFound))
                            {
                                status = Download.DownloadStatus.DownloadFailedDueToProtocolIssue;
                            }
                            else
                            {
                                status = Download.DownloadStatus.DownloadFailedDueToFileNotFound;
                            }
                        }
                        else if ((webE.Status == WebExceptionStatus.ConnectFailure || webE.Status == WebExceptionStatus.ConnectionClosed || webE.Status == WebExceptionStatus.Timeout || webE.Status == WebExceptionStatus.NameResolutionFailure))
                        {
                            LogHelper.LogInstance.Error("File download occur a web exception - ConnectFailure", webE);
                            // Connection-level failures (connect, closed, timeout, DNS) all report
                            // a broken connection.
                            status = Download.DownloadStatus.DownloadingFailedDueToWebConnectionBreaked;
                        }
                        else
                        {
                            LogHelper.LogInstance.Error("File download occur a web exception - Unknown", webE);
                            status = Download.DownloadStatus.DownloadFailedDueToProtocolIssue;
                        }
                    }
                    catch (SocketException socketE)
                    {
                        LogHelper.LogInstance.Error("File download occur a socket exception", socketE);
                        status = Download.DownloadStatus.DownloadingFailedDueToWebConnectionBreaked;
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogInstance.Error(string.Format("Download file: {0} occur an exception", info.DownloadInfo.DownloadUrl), e);
                        // Any other failure, such as a file I/O error, is reported as a protocol
                        // issue.
                        status = Download.DownloadStatus.DownloadFailedDueToProtocolIssue;
                    }

                    // Writes out buffered bytes before the file length is taken as the true
                    // progress.
                    fs.Flush();

                    // sync LocalFileSize
                    info.DownloadInfo.LocalFileSize = fs.Length;

                    // Example: with FileSize 5,000,000, a try that leaves fs.Length at 3,200,000
                    // leads to a next try whose Range starts at 3,200,000; reaching 5,000,000 ends
                    // the loop.
                    if (info.DownloadInfo.LocalFileSize == info.DownloadInfo.FileSize)
                    {
                        // this try completed the file: an earlier try's failure no longer counts
                        status = Download.DownloadStatus.Downloading;
                        break;
                    }
                }
            }
            // The speed timer has been disposed, so the speed text is reset to zero by hand.
            info.DownloadInfo.Speed = "0KB/S";
            // If all three tries fail with connection errors,
            // DownloadingFailedDueToWebConnectionBreaked is returned here. If tries end short
            // without an exception, status keeps its starting value; when that is Downloading,
            // CheckAfterDownload turns the short file into a stop status.
            if (status != Download.DownloadStatus.Downloading)
            {
                return status;
            }

            // after download
            return CheckAfterDownload(info, info.TempFileFullPath);
        }

        /// <summary>
        /// Two equal buffers sized to the file plus a guard, capped at MAX_BUFFER_SIZE. Example:
        /// 50,000 bytes gives 62,288 bytes each, while 2,000,000 bytes gives 1,024,000.
        /// </summary>
        private byte[][] GetBuffers(long fileSize)
        {
            int bufferLen;
            if (fileSize < MAX_BUFFER_SIZE)
            {
                bufferLen = (int)fileSize + OVERFLOW_GUARD_LENGTH;
            }
            else
            {
                bufferLen = MAX_BUFFER_SIZE;
            }

            return new byte[][] { new byte[bufferLen], new byte[bufferLen] };
        }

        //Callback used to write data to because reading for response isn't a synchronized operation
        private void EndWrite(IAsyncResult result)
        {
            AsyncStreamInfo myAsyncStreamInfo = (AsyncStreamInfo)result.AsyncState;

            // End the write.
            myAsyncStreamInfo.AsyncFileStream.EndWrite(result);

            // Lets the read loop's WaitOne through, so the next write can be issued on the stream.
            myAsyncStreamInfo.WriteDoneEvent.Set();
        }

        /// <summary>
        /// Returns true when the download should go ahead. It returns false with status set when it
        /// should not, including the Success case where the temp file is already complete.
        /// </summary>
        protected bool CheckBeforeDownload(ItemInfo task, ref Download.DownloadStatus status)
        {
            // set filesize & check serverfile exist
            if (task.DownloadInfo.FileSize <= 0L)
            {
                var fileSize = 0L;
                // A FileSize of zero or less means it is unknown, so the server is asked; failing
                // that, the file counts as missing.
                if (GlobalFun.GetFileSize(task.ProcessUrl, out fileSize))
                {
                    task.DownloadInfo.FileSize = fileSize;
                }
                else
                {
                    status = Download.DownloadStatus.FailedDueToSomeReason;
                    return false; // file not exists
                }
            }

            // check disk space
            if (GetHardDiskFreeSpace(task.DownloadInfo.LocalPath) <= task.DownloadInfo.FileSize)
            {
                // Free space is compared with the whole FileSize, not with the bytes still to
                // fetch.
                LogHelper.LogInstance.Info(string.Format("Have not enough disk space: {0}", Path.GetPathRoot(task.DownloadInfo.LocalPath)));

                status = Download.DownloadStatus.NoEnoughDiskSpace;
                return false; // no enough disk space
            }


            // check localfile exist
            if (File.Exists(task.TempFileFullPath))
            {
                // set local file exist size
                FileInfo temp = new FileInfo(task.TempFileFullPath);

                if (temp.Length < task.DownloadInfo.FileSize)
                {
                    // A shorter temp file becomes the resume offset that DownloadFile sends as the
                    // start of its Range.
                    task.DownloadInfo.LocalFileSize = temp.Length;
                }
                else
                {
                    // no md5 given, no check behaviour
                    bool isDownloaded = true;

                    // Without an MD5, a temp file at least FileSize long counts as complete.
                    if (!String.IsNullOrEmpty(task.DownloadInfo.MD5))
                    {
                        isDownloaded = GlobalFun.MD5Check(task.TempFileFullPath, task.DownloadInfo.MD5);
                    }

                    // has exist, is md5 check
                    if (isDownloaded)
                    {
                        GlobalFun.FileRename(task.TempFileFullPath, Path.Combine(task.DownloadInfo.LocalPath, task.DownloadInfo.FileName));
                        status = Download.DownloadStatus.Success;
                        // False stops DownloadFile, but status is Success because the file is
                        // already in place.
                        return false;
                    }
                    else
                    {
                        // md5 not the same, maybe file has been corrupted
                        GlobalFun.TryDeleteFile(task.TempFileFullPath);
                    }
                }
            }
            // Also reached after a temp file with a mismatched MD5 has been deleted, so the
            // download still runs.
            return true;
        }

        protected Download.DownloadStatus CheckAfterDownload(ItemInfo info, string path)
        {
            if (info.DownloadInfo.LocalFileSize < info.DownloadInfo.FileSize)
            {
                // A file still shorter than FileSize here is reported as a stop rather than a
                // failure.
                Download.DownloadStatus status = info.IsManualPause ? Download.DownloadStatus.UserManuallyStop : Download.DownloadStatus.UserAutoStop;

                LogHelper.LogInstance.Info(string.Format("Download file: {0}, status: {1}", info.DownloadInfo.FileName, status));

                return status;
            }

            // Progress is marked as 100 before the MD5 check; a mismatch below does not lower it.
            info.DownloadInfo.Progress = 100.0;

            bool isDownloaded = true;
            if (!string.IsNullOrEmpty(info.DownloadInfo.MD5))
            {
                isDownloaded = GlobalFun.MD5Check(info.TempFileFullPath, info.DownloadInfo.MD5);
            }

            if (isDownloaded)
            {
                LogHelper.LogInstance.Debug("rename filename: {0}, to {1}", info.TempFileFullPath, info.DownloadInfo.FileName);
                GlobalFun.FileRename(info.TempFileFullPath, Path.Combine(info.DownloadInfo.LocalPath, info.DownloadInfo.FileName));
                return Download.DownloadStatus.Success;
            }
            
            GlobalFun.TryDeleteFile(info.TempFileFullPath);
            LogHelper.LogInstance.Info("Download file {0}, server md5: {1} check failed", info.DownloadInfo.DownloadUrl, info.DownloadInfo.MD5);

            // Zeroing the size after the temp file is deleted makes the next attempt request the
            // file from byte 0.
            info.DownloadInfo.LocalFileSize = 0;

            // Returned after an MD5 mismatch on a complete file.
            return Download.DownloadStatus.CheckErrorReDownload;
        }

        protected long GetHardDiskFreeSpace(string path)
        {
            // Uses the drive root of the path, for example "D:\data\x" gives "D:\".
            // AvailableFreeSpace takes per-user disk quotas into account.
            DriveInfo currentDriveInfo = new DriveInfo(Path.GetPathRoot(path));

            return currentDriveInfo.AvailableFreeSpace;
        }

        protected void SpeedTimer(object state)
        {
            lock (lockerSpeed)
            {
                var info = state as ItemInfo;

                // Reads and resets the byte counter, so each one-second tick reports bytes per
                // second.
                long curSpeed = info.totalSizeOfSec;

                info.totalSizeOfSec = 0;

                string strTip = GlobalFun.ConvertLong2String(curSpeed, "F1");

                // set downloading speed
                info.DownloadInfo.Speed = strTip + "/S";

                if (curSpeed > 0)
                {
                    // Seconds left by integer division. Example: FileSize 10,000,000,
                    // LocalFileSize 4,000,000 and speed 200,000 give 30, shown as "00:00:30".
                    long left = ((info.DownloadInfo.FileSize - info.DownloadInfo.LocalFileSize) / curSpeed);

                    // The TimeSpan constructor takes the seconds as an int, so larger values get
                    // the placeholder text.
                    if (left >= int.MaxValue)
                    {
                        info.DownloadInfo.NeedTakesTime = "--mins lefts";
                    }
                    else
                    {
                        TimeSpan ts = new TimeSpan(0, 0, (int)left);

                        // For example, 90,000 seconds is one day and one hour, shown as
                        // "1.01:00:00".
                        if (ts.Days > 0)
                        {
                            // day format
                            info.DownloadInfo.NeedTakesTime = ts.ToString(@"d\.hh\:mm\:ss");
                        }
                        else
                        {
                            // simple format
                            info.DownloadInfo.NeedTakesTime = ts.ToString(@"hh\:mm\:ss");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Carries the file stream and its event to EndWrite as the BeginWrite state object; being a
    /// struct, it is boxed there and unboxed by the cast in EndWrite.
    /// </summary>
    internal struct AsyncStreamInfo
    {
        public FileStream AsyncFileStream { get; private set; }
        public ManualResetEvent WriteDoneEvent { get; private set; }

        public AsyncStreamInfo(FileStream asyncFileStream, ManualResetEvent writeDoneEvent)
        {
            AsyncFileStream = asyncFileStream;
            WriteDoneEvent = writeDoneEvent;
        }
    }
}
