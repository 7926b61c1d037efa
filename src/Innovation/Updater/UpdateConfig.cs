/*
 * Holds the fixed endpoints, platform keys, timeouts and retry count for the updater. The platform
 * strings are the keys used in a manifest's Platforms map and stored in the check cache.
 */
namespace Innovation.Updater
{
    /// <summary>
    /// Gitee 发行版协议常量。
    /// </summary>
    public static class UpdateConfig
    {
        public const string Product = "BPIR";
        public const string Owner = "calralio";
        public const string Repo = "BPIR";
        public const string ApiRoot = "https://gitee.com/api/v5";
        /// <summary>
        /// Requests a single page of up to 100 releases.
        /// </summary>
        public const string ReleasesUrl = "https://gitee.com/api/v5/repos/calralio/BPIR/releases?per_page=100";

        public const string WindowsPlatform = "windows-x64";
        public const string AndroidPlatform = "android-arm";

        public const int CheckTimeoutSeconds = 10;
        public const int DownloadTimeoutSeconds = 1800;
        // 30 分钟内的二次检查命中 check-cache.json，不重发请求。
        public const int CheckCacheTtlSeconds = 1800;
        public const int DownloadAttempts = 3;

        /// <summary>
        /// Always reports the Windows key, and IsSupportedPlatform always returns true.
        /// </summary>
        public static string CurrentPlatform
        {
            get { return WindowsPlatform; }
        }

        public static bool IsSupportedPlatform
        {
            get { return true; }
        }
    }
}
