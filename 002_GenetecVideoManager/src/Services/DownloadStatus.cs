namespace GenetecVideoManager.Services
{
    /// <summary>
    /// Values of the StatusID column of UI_Downloads.
    /// </summary>
    public enum DownloadStatus
    {
        Draft = 0,
        Error = 1,
        InProgress = 2,
        Success = 3
    }

    /// <summary>
    /// The export's names for the same StatusID values.
    /// </summary>
    public enum VideoDownloadStatus
    {
        Cancelled = DownloadStatus.Draft,
        Failed = DownloadStatus.Error,
        Downloading = DownloadStatus.InProgress
    }
}
