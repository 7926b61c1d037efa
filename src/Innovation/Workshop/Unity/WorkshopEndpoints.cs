/*
 * Assembles the workshop endpoint plan from the local index cache path and an optional user
 * mirror.json under the data root. LoadMirrorConfig never throws: a missing root, a missing file
 * or a read exception all fall back to WorkshopMirrorConfig.Empty(). A config whose LoadError is
 * set is logged and still returned. BuildPlan passes null as the cache path when no data root
 * exists.
 */
using System;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// Unity 侧的工坊端点装配：本机索引缓存路径加上用户自配的 mirror.json。
    /// </summary>
    public static class WorkshopEndpoints
    {
        /// <summary>
        /// 日志入口；没接上时消息直接丢弃。
        /// </summary>
        public static Action<string> Log { get; set; }

        /// <summary>
        /// 读数据根下的 mirror.json；没有、坏了都退回内置端点。
        /// 任何失败都只记日志，绝不影响浏览工坊的主流程。
        /// </summary>
        public static WorkshopMirrorConfig LoadMirrorConfig()
        {
            if (!WorkshopPaths.HasDataRoot)
            {
                return WorkshopMirrorConfig.Empty();
            }

            string path = WorkshopPaths.MirrorConfigPath;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return WorkshopMirrorConfig.Empty();
                }

                WorkshopMirrorConfig config = WorkshopMirrorConfig.Parse(System.IO.File.ReadAllText(path));
                if (!string.IsNullOrEmpty(config.LoadError))
                {
                    LogMessage(config.LoadError);
                }
                else if (config.HasCustomMirror)
                {
                    LogMessage("工坊端点：已加载自定义镜像 " + path);
                }
                return config;
            }
            catch (Exception ex)
            {
                LogMessage("工坊端点：读取 mirror.json 失败（" + ex.Message + "），退回内置端点");
                return WorkshopMirrorConfig.Empty();
            }
        }

        public static WorkshopEndpointPlan BuildPlan()
        {
            return BuildPlan(LoadMirrorConfig());
        }

        public static WorkshopEndpointPlan BuildPlan(WorkshopMirrorConfig mirror)
        {
            return WorkshopEndpointPlan.Build(
                WorkshopPaths.HasDataRoot ? WorkshopPaths.IndexCachePath : null,
                mirror);
        }

        private static void LogMessage(string message)
        {
            // Copying the delegate into a local keeps the null check and the call on the same
            // value, even if Log is reassigned to null in between.
            Action<string> log = Log;
            if (log != null)
            {
                log(message);
            }
        }
    }
}
