/*
 * Derives every workshop path from the game data root, re-reading INUnity.DataPath on each access
 * and mapping null to an empty string. Downloads, Published, mirror.json, the credentials file and
 * the Workshop folder sit directly under the root. Avatar, profile, shortcuts, mine, pack-meta and
 * the tmp folder sit inside Workshop. EnsureLayout must run before writing into Downloads. It
 * requires a root and a download folder outside the addons directory, then creates Downloads, and
 * creates Workshop and tmp on a best-effort basis.
 */
using System;
using System.IO;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// 工坊的目录布局。
    ///
    /// 全部锚在游戏原生的 INUnity.DataPath 上，不自己摸 PersistentDataPath / ApplicationDataPath。
    /// 下载目录不能落进游戏的插件目录（见 <see cref="IsDownloadDirectorySafe"/>）。
    /// </summary>
    public static class WorkshopPaths
    {
        public const string IndexCacheFileName = "index.json";
        public const string DownloadsFolderName = "Downloads";

        public const string PublishedFolderName = "Published";

        /// <summary>用户自配的镜像配置；不存在时用内置端点。</summary>
        public const string MirrorFileName = "mirror.json";

        /// <summary>意造数据根：INUnity.DataPath，未初始化时为空串。</summary>
        public static string DataRoot
        {
            get { return INUnity.DataPath ?? string.Empty; }
        }

        public static bool HasDataRoot
        {
            get { return !string.IsNullOrEmpty(DataRoot); }
        }

        /// <summary>
        /// Returns the same value as DataRoot; the workshop has no separate root folder of its own.
        /// </summary>
        public static string WorkshopRoot
        {
            get { return DataRoot; }
        }

        /// <summary>工坊自己的生成数据（头像/公开资料/快捷方式/已发布清单）。</summary>
        public const string WorkshopFolderName = "Workshop";

        public static string DownloadsDirectory
        {
            get { return PathSafety.Combine(DataRoot, DownloadsFolderName); }
        }

        public static string IndexCachePath
        {
            // The index cache lives inside Downloads, so the same addons-directory check in
            // EnsureLayout also covers it.
            get { return PathSafety.Combine(DownloadsDirectory, IndexCacheFileName); }
        }

        public static string MirrorConfigPath
        {
            get { return PathSafety.Combine(DataRoot, MirrorFileName); }
        }

        public static string PublishedDirectory
        {
            get { return PathSafety.Combine(DataRoot, PublishedFolderName); }
        }

        public static string WorkshopDataDirectory
        {
            get { return PathSafety.Combine(DataRoot, WorkshopFolderName); }
        }

        /// <summary>本机头像。</summary>
        public static string AvatarPath
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "avatar.png"); }
        }

        /// <summary>本机公开资料。</summary>
        public static string ProfilePath
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "profile.json"); }
        }

        /// <summary>我收藏的 + 我关注的作者。</summary>
        public static string ShortcutsPath
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "shortcuts.json"); }
        }

        /// <summary>我的已发布清单。</summary>
        public static string MinePath
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "mine.json"); }
        }

        public static string PackMetaPath
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "pack-meta.json"); }
        }

        /// <summary>发布用的临时图片（PNG）。</summary>
        public static string TempDirectory
        {
            get { return PathSafety.Combine(WorkshopDataDirectory, "tmp"); }
        }

        /// <summary>
        /// 本机凭据文件，放在数据根下；文件名里带着"别分享"的提醒。
        /// </summary>
        public static string CredentialsPath
        {
            get { return PathSafety.Combine(DataRoot, Publishing.WorkshopCredentials.FileName); }
        }

        /// <summary>意造自己管的插件包目录（INAddonManager.DataPath）。</summary>
        public static string AddonsDirectory
        {
            // Null maps to an empty string, which IsDownloadDirectorySafe treats as unsafe.
            get { return INAddonManager.DataPath ?? string.Empty; }
        }

        /// <summary>
        /// 下载目录下某个包文件的绝对路径。文件名经 PathSafety 校验，非法即抛 ArgumentException。
        /// </summary>
        public static string PackagePath(string fileName)
        {
            string safe;
            // Unlike the properties here, this method throws ArgumentException on a name
            // PathSafety rejects. Callers must pass an acceptable name or catch the exception.
            if (!PathSafety.TrySanitizeFileName(fileName, out safe))
            {
                throw new ArgumentException("非法的文件名: " + fileName, "fileName");
            }
            return PathSafety.Combine(DownloadsDirectory, safe);
        }

        /// <summary>
        /// 确保工坊的目录存在。
        ///
        /// 要求 INUnity.DataPath 已初始化；没有就直接抛 InvalidOperationException，
        /// 不猜路径、不降级到别的目录。
        /// </summary>
        public static void EnsureLayout()
        {
            if (!HasDataRoot)
            {
                throw new InvalidOperationException(
                    "INUnity.DataPath 尚未初始化（INUnity.InitializeRoot 未调用）");
            }

            // The check runs before anything is created, so an unsafe layout leaves the disk
            // untouched.
            if (!IsDownloadDirectorySafe())
            {
                throw new InvalidOperationException(
                    "下载目录不能位于 Addons 之内: " + DownloadsDirectory);
            }

            // Not wrapped in a try, so an IO failure creating Downloads reaches the caller, unlike
            // the Workshop folders below.
            Directory.CreateDirectory(DownloadsDirectory);
            // 工坊自己的那棵树：头像/收藏/临时文件。建不出来不影响浏览。
            try
            {
                // tmp is created after its parent Workshop. If either call fails, the exception is
                // swallowed and EnsureLayout still returns normally.
                Directory.CreateDirectory(WorkshopDataDirectory);
                Directory.CreateDirectory(TempDirectory);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保险丝：下载目录不能位于意造的插件目录之内或与之相同，
        /// 否则会被当插件扫进去。插件目录未知时按不安全处理。
        /// </summary>
        public static bool IsDownloadDirectorySafe()
        {
            string addons = AddonsDirectory;
            if (string.IsNullOrEmpty(addons))
            {
                return false;
            }
            // Passes addons as the container and DownloadsDirectory as the candidate. The result
            // is negated, so a true from IsInsideOrEqual makes the layout unsafe.
            return !PathSafety.IsInsideOrEqual(addons, DownloadsDirectory);
        }
    }
}
