/*
 * Decides whether a pack fits the running game and explains a refusal. IsApplicable checks the
 * variant first. Only when the game version parses does it then check the minimum version and the
 * listed versions. It stops at the first failure and reports it as a PlatformRejection, which
 * Describe turns into text. Version strings go through FormatGameVersion and then SemVersion, so a
 * leading v is tolerated and unparsable values are ignored.
 */
using System;

namespace Innovation.Workshop.Core
{
    /// <summary>包为何不适用于本机游戏。</summary>
    public enum PlatformRejection
    {
        None,
        /// <summary>游戏版本低于包的 minGameVersion。</summary>
        GameTooOld,
        /// <summary>包列了 gameVersions，本机版本不在其中。</summary>
        GameVersionNotListed,
        /// <summary>包标注的变体（bpVersion）与本机版本类型不同。</summary>
        VariantMismatch
    }

    /// <summary>
    /// 按包的 minGameVersion、gameVersions 与 bpVersion 判断它是否适用于本机：
    /// 游戏版本取 INUnity.Version，变体取 INSettings.VersionType 对应的代码。
    /// 本机版本读不出、包没声明的项都不拦。
    /// </summary>
    public static class PlatformFilter
    {
        /// <summary>游戏版本的展示串（去首尾空白与开头的 v）。</summary>
        public static string FormatGameVersion(string version)
        {
            string text = (version ?? string.Empty).Trim();
            // Only one leading v is removed: " V1.2 " becomes "1.2".
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(1);
            }
            return text;
        }

        /// <summary>
        /// 版本类型 → 变体代码：与 contraptions 目录同序（0 原版、1、2、其他），
        /// 依次对应 <see cref="WorkshopBpVariant.All"/> 的四项。
        /// </summary>
        public static string VersionTypeCode(int versionType)
        {
            // Version types 0, 1 and 2 map straight to the first three codes. A negative value, or
            // any value of 3 or more, maps to the last one. For example, 7 gives "bpir".
            int index = versionType >= 0 && versionType < WorkshopBpVariant.All.Length - 1 ? versionType : WorkshopBpVariant.All.Length - 1;
            return WorkshopBpVariant.All[index];
        }

        public static bool IsApplicable(WorkshopPackInfo pack, string gameVersion, string versionTypeCode, out PlatformRejection rejection)
        {
            rejection = PlatformRejection.None;
            // A null pack is treated as applicable, with rejection left at None.
            if (pack == null)
            {
                return true;
            }
            string variant = WorkshopBpVariant.Normalize(pack.BpVersion);
            string mine = WorkshopBpVariant.Normalize(versionTypeCode);
            // A pack whose variant is empty or unknown is never rejected on this test, and neither
            // is any pack when the local code is empty.
            if (WorkshopBpVariant.IsKnown(variant) && mine.Length > 0 && variant != mine)
            {
                rejection = PlatformRejection.VariantMismatch;
                return false;
            }
            SemVersion game = SemVersion.ParseOrNull(FormatGameVersion(gameVersion));
            // An unreadable game version skips all version checks. The variant check above has
            // already run by this point.
            if (game == null)
            {
                return true;
            }
            SemVersion minimum = SemVersion.ParseOrNull(FormatGameVersion(pack.MinGameVersion));
            // Game 1.2 against a minimum of 1.10 compares 2 with 10 in the second segment and is
            // rejected as GameTooOld.
            if (minimum != null && game < minimum)
            {
                rejection = PlatformRejection.GameTooOld;
                return false;
            }
            if (pack.GameVersions != null && pack.GameVersions.Length > 0)
            {
                for (int i = 0; i < pack.GameVersions.Length; i++)
                {
                    SemVersion listed = SemVersion.ParseOrNull(FormatGameVersion(pack.GameVersions[i]));
                    // Listed versions match by value, so "1.0" accepts game "1.0.0". A list whose
                    // entries are all unparsable matches nothing and rejects the pack.
                    if (listed != null && listed.CompareTo(game) == 0)
                    {
                        return true;
                    }
                }
                rejection = PlatformRejection.GameVersionNotListed;
                return false;
            }
            return true;
        }

        /// <summary>给玩家看的不适用原因。</summary>
        public static string Describe(PlatformRejection rejection, WorkshopPackInfo pack)
        {
            switch (rejection)
            {
                case PlatformRejection.GameTooOld:
                    // Shows the raw MinGameVersion text, not the form produced by
                    // FormatGameVersion.
                    return "需要游戏版本 ≥ " + (pack == null ? "?" : pack.MinGameVersion);
                case PlatformRejection.GameVersionNotListed:
                    return "只适配游戏版本 " + (pack == null || pack.GameVersions == null ? "?" : string.Join(", ", pack.GameVersions));
                case PlatformRejection.VariantMismatch:
                    return "适配的是 " + (pack == null ? "?" : pack.BpVersion) + "，与当前版本类型不同";
                default:
                    return string.Empty;
            }
        }
    }
}
