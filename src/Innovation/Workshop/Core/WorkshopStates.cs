namespace Innovation.Workshop.Core
{
    /// <summary>一次安装的结论。</summary>
    public enum WorkshopInstallStatus
    {
        Installed,
        DownloadFailed,
        InvalidPack,
        UnsafeDownloadDirectory,
        RejectedRequiresScript,
        NoSources,
        HashMismatch,
        SizeMismatch,
        ImportFailed
    }

    /// <summary>索引条目相对本机已装内容的状态。</summary>
    public enum WorkshopInstallState
    {
        NotInstalled,
        Installed,
        UpdateAvailable
    }

    /// <summary>列表排序方式。</summary>
    public enum WorkshopSortMode
    {
        Default,
        NameAscending,
        VersionDescending,
        SizeDescending,
        UpdatedDescending
    }
}
