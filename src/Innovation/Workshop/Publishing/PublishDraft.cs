/*
 * Holds the fields a player fills in the first time an item is published. Its defaults mean an
 * untouched draft has source Contraption, version "1.0.0", an empty non-null tag list,
 * AffectsSimulation true and MultiplayerSafe false. Every string field starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 发布首次建档时由玩家填写的字段。
    /// 纯数据类，零 UnityEngine 依赖，离线测试可直接构造。
    /// </summary>
    public sealed class PublishDraft
    {
        public PublishSource Source = PublishSource.Contraption;
        public string SourcePath = string.Empty;

        public string Id = string.Empty;
        public string Name = string.Empty;
        public string Author = string.Empty;
        public string Version = "1.0.0";
        public string Summary = string.Empty;
        public List<string> Tags = new List<string>();
        public string License = string.Empty;
        public string Homepage = string.Empty;
        public string MinGameVersion = string.Empty;
        public bool AffectsSimulation = true;
        /// <summary>
        /// Left at its default of false, while AffectsSimulation above defaults to true.
        /// </summary>
        public bool MultiplayerSafe;

        /// <summary>
        /// 删除密码及其确认。
        /// </summary>
        public string DeletePassword = string.Empty;
        /// <summary>
        /// Stored separately from DeletePassword; nothing here checks that the two match.
        /// </summary>
        public string DeletePasswordConfirm = string.Empty;

        /// <summary>
        /// 存档包专用：这份档是哪个版本的蓝图。
        /// </summary>
        public string BpVersion = string.Empty;

        /// <summary>
        /// 作者的公开留名，由玩家手填。
        /// </summary>
        public string DevId = string.Empty;

        public string CoverImagePath = string.Empty;
        public string AvatarImagePath = string.Empty;
        public string SaveVersion = string.Empty;

        public string OutputRoot = string.Empty;
    }
}
