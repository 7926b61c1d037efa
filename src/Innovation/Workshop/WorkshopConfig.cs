/*
 * Holds the process-wide switches that WorkshopClient reads at Initialize and again on each
 * readiness check. The fields are plain statics with no locking, and both timeout setters clamp to
 * at least one second.
 */
using System;
using Innovation.Workshop.Unity;

namespace Innovation.Workshop
{
    /// <summary>工坊联网总开关 + 运行时开关。</summary>
    public static class WorkshopConfig
    {
        /// <summary>
        /// Read by both Initialize and every EnsureReady, so clearing it stops network work even
        /// after the client is assembled.
        /// </summary>
        private static bool s_enableWorkshop = true;
        private static bool s_useLocalIndexCache = true;
        private static bool s_saveIndexCache = true;
        private static bool s_verifyPackageSize = true;
        /// <summary>
        /// Defaults to false, so script packs are refused until this is enabled.
        /// </summary>
        private static bool s_useScriptPacks;
        private static int s_downloadTimeoutSeconds = 30;
        private static int s_uploadTimeoutSeconds = 120;
        private static Action<string> s_logHandler;

        /// <summary>false 时客户端拒绝联网（默认 true）。</summary>
        public static bool EnableWorkshop
        {
            get { return s_enableWorkshop; }
            set { s_enableWorkshop = value; }
        }

        /// <summary>是否允许装脚本型包（默认 false）。</summary>
        public static bool UseScriptPacks
        {
            get { return s_useScriptPacks; }
            set { s_useScriptPacks = value; }
        }

        /// <summary>联网失败是否回退到本地索引缓存（默认 true）。</summary>
        public static bool UseLocalIndexCache
        {
            get { return s_useLocalIndexCache; }
            set { s_useLocalIndexCache = value; }
        }

        /// <summary>拉到在线索引后是否落盘缓存（默认 true）。</summary>
        public static bool SaveIndexCache
        {
            get { return s_saveIndexCache; }
            set { s_saveIndexCache = value; }
        }

        /// <summary>下载完成是否校验清单字节数（默认 true）。</summary>
        public static bool VerifyPackageSize
        {
            get { return s_verifyPackageSize; }
            set { s_verifyPackageSize = value; }
        }

        /// <summary>下载超时秒数（最小 1）。</summary>
        public static int DownloadTimeoutSeconds
        {
            get { return s_downloadTimeoutSeconds; }
            // Values below 1 become 1, so 0 and -5 both store 1, while 45 stays 45.
            set { s_downloadTimeoutSeconds = value < 1 ? 1 : value; }
        }

        /// <summary>上传超时秒数（最小 1）。</summary>
        public static int UploadTimeoutSeconds
        {
            get { return s_uploadTimeoutSeconds; }
            set { s_uploadTimeoutSeconds = value < 1 ? 1 : value; }
        }

        /// <summary>可选日志桥接；未设置时走 Debug.Log。</summary>
        public static Action<string> LogHandler
        {
            get { return s_logHandler; }
            set { s_logHandler = value; }
        }

        /// <summary>转发消息到 LogHandler（内部用）。</summary>
        public static void Log(string message)
        {
            // Copying into a local prevents a null call if the handler is cleared between the
            // check and the invocation; null or empty messages are ignored.
            Action<string> handler = s_logHandler;
            if (handler != null && !string.IsNullOrEmpty(message))
            {
                handler(message);
            }
        }
    }
}
