/*
 * Describes one platform's downloadable package from the update manifest and decides whether a
 * file on disk is that package by comparing size and SHA-256.
 */
using System;
using Innovation.Workshop.Core;

namespace Innovation.Updater
{
    public sealed class UpdateAssetInfo
    {
        public string Platform = string.Empty;
        public string AssetName = string.Empty;
        /// ≤0 表示清单未提供大小，只按 SHA 校验。
        public long Size;
        public string Sha256 = string.Empty;
        public string DownloadUrl = string.Empty;

        /// <summary>清单提供的大小（若有）与 SHA-256 都与实测一致才视为匹配。</summary>
        public bool Matches(string path, long actualSize, string actualSha256)
        {
            if (Size > 0 && actualSize != Size)
            {
                return false;
            }
            // An empty expected hash or an empty actual hash never matches, so an entry without a
            // hash cannot pass. Case is ignored, so upper-case and lower-case hex digests compare
            // equal.
            return !string.IsNullOrEmpty(Sha256) && !string.IsNullOrEmpty(actualSha256)
                && string.Equals(Sha256, actualSha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
