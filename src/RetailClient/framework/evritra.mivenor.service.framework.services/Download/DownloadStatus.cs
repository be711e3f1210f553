namespace evritra.mivenor.service.framework.services.Download
{
    public enum DownloadStatus
    {
        Waitting,
        Downloading,
        Success,
        Unzipped,
        UpdatingFinished,
        AlreadyExists,
        Deleted,
        UserManuallyStop,
        UserAutoStop,
        FailedDueToSomeReason,
        NoEnoughDiskSpace,
        CheckErrorReDownload,
        DownloadFailedDueToProtocolIssue,
        DownloadFailedDueToFileNotFound,
        DownloadingFailedDueToWebConnectionBreaked,
        UnzipFailed,
        RenameFailed,
        DownloadExcepted,
        CheckMd5Failed,
        WriteFileFailed,
        Abort,
        ResourceNotExisted,

        // same outcomes under the names ItemInfo uses (in this order, ToString gives the names above)
        Succeed = Success,
        Unzip = Success,
        Md5Invalid = CheckErrorReDownload,
        FileNotExisted = DownloadFailedDueToFileNotFound,
        NoEnoughSpace = NoEnoughDiskSpace
    }
}
