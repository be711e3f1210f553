namespace evritra.mivenor.service.framework.services.Download
{
    public enum DownloadInfoType
    {
        Waitting,
        Downloaded
    }
}
