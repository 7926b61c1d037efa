/*
 * Builds every updater path under the user data root, always joined with forward slashes. The
 * Updates folder holds the updater script and the state file. Updates/Downloads holds the .part
 * files and finished installers, and Updates/Staging sits beside it. When the data root is empty,
 * Combine drops it and every path becomes relative, starting at "Updates".
 */
using System;
using System.IO;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    /// <summary>
    /// 更新器在用户数据目录下的文件布局。
    /// </summary>
    public static class UpdatePaths
    {
        public const string FolderName = "Updates";

        public static string DataRoot
        {
            get { return INUnity.DataPath ?? string.Empty; }
        }

        public static bool HasDataRoot
        {
            get { return !string.IsNullOrEmpty(DataRoot); }
        }

        public static string Root
        {
            get { return Combine(DataRoot, FolderName); }
        }

        public static string DownloadsDirectory
        {
            get { return Combine(Root, "Downloads"); }
        }

        public static string StagingDirectory
        {
            get { return Combine(Root, "Staging"); }
        }

        /// <summary>
        /// The temporary name is the asset name plus ".part", so "Setup.zip" gives
        /// Updates/Downloads/Setup.zip.part, next to its final DownloadPath.
        /// </summary>
        public static string PartPath(string assetName)
        {
            return Combine(DownloadsDirectory, assetName + ".part");
        }

        public static string DownloadPath(string assetName)
        {
            return Combine(DownloadsDirectory, assetName);
        }

        public static string UpdaterScriptPath
        {
            get { return Combine(Root, "BPIR-Updater.ps1"); }
        }

        public static string UpdaterStatePath
        {
            get { return Combine(Root, "update-state.json"); }
        }

        /// <summary>
        /// Joins two segments with a single '/'. It converts backslashes, trims spaces, strips
        /// trailing slashes from the left side and strips slashes from both ends of the right side.
        /// Null counts as empty. Example: "C:\Data\" and "/Updates/" give "C:/Data/Updates". When
        /// one side is empty, the other side is returned, normalized.
        /// </summary>
        public static string Combine(string left, string right)
        {
            string l = (left ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
            string r = (right ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
            if (l.Length == 0)
            {
                return r;
            }
            if (r.Length == 0)
            {
                return l;
            }
            return l + "/" + r;
        }

        /// <summary>
        /// A null or empty path counts as success without creating anything. Any exception from
        /// CreateDirectory yields false.
        /// </summary>
        public static bool EnsureDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
