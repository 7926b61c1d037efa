/*
 * Carries the outcome of one offline packaging run. It holds a success flag and message, the paths
 * of the produced files and images, the size and SHA-256 hash, a delete credential, and separate
 * lists of problems and warnings.
 */
using System.Collections.Generic;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 一次离线打包的结果。
    /// 纯数据类，零 UnityEngine 依赖。
    /// </summary>
    public sealed class PublishResult
    {
        public bool Success;
        public string Message = string.Empty;
        public string OutputDirectory = string.Empty;
        public string ZipPath = string.Empty;
        public string PackJsonPath = string.Empty;
        public string ReadmePath = string.Empty;
        public long Size;
        public string Sha256 = string.Empty;
        /// <summary>
        /// This is the only reference field without an initializer, so it stays null unless it is
        /// set.
        /// </summary>
        public DeleteCredential Delete;
        public List<string> Problems = new List<string>();
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// 封面图路径，供 UI 在发布成功后展示。
        /// </summary>
        public string CoverPath = string.Empty;

        /// <summary>
        /// Logo 图路径。
        /// </summary>
        public string AvatarPath = string.Empty;
    }
}
