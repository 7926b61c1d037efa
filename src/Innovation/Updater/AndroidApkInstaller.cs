/*
 * Checks that a downloaded APK file exists, then reports why it cannot be installed. Every call
 * ends in failure with a readable message in the error string, so callers always need a way to
 * show that message.
 */
using System;
using System.IO;
using UnityEngine;

namespace Innovation.Updater
{
    /// <summary>
    /// Android APK 安装入口；当前平台不支持安装时返回失败原因。
    /// </summary>
    public static class AndroidApkInstaller
    {
        private const string InstallerClass = "com.bpir.updater.ApkInstaller";
        private const string InstallPermissionHint = "系统尚未允许本应用安装未知应用。\n请在系统设置中开启“允许来自此来源”，返回游戏后点击“重试”。";

        /// <summary>
        /// Returns false on every path. A null, empty or missing path produces a message that names
        /// the path, and an existing file produces the unsupported-platform message.
        /// </summary>
        public static bool TryInstall(string apkPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(apkPath) || !File.Exists(apkPath))
            {
                error = "安装包不存在：" + apkPath;
                return false;
            }

            error = "当前平台不支持 APK 安装";
            return false;
        }

        private static bool IsInstallPermissionError(string message)
        {
            return !string.IsNullOrEmpty(message)
                && (message.IndexOf("REQUEST_INSTALL_PACKAGES", StringComparison.OrdinalIgnoreCase) >= 0
                 || message.IndexOf("安装未知应用", StringComparison.OrdinalIgnoreCase) >= 0
                 || message.IndexOf("允许本应用", StringComparison.OrdinalIgnoreCase) >= 0
                 || message.IndexOf("SecurityException", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
