/*
 * Turns the host's list of installed packs into an id-to-version lookup. It then compares a
 * workshop entry's version against that lookup to decide whether the entry is not installed,
 * installed, or has an update available.
 */
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// "已安装"登记表的条目：只需要 id 与版本（用于比较）。
    /// 由宿主端填充。
    /// </summary>
    public sealed class InstalledPackInfo
    {
        public string Id = string.Empty;
        public string Version = string.Empty;
        public string Name = string.Empty;

        public InstalledPackInfo()
        {
        }

        public InstalledPackInfo(string id, string version)
        {
            Id = id ?? string.Empty;
            Version = version ?? string.Empty;
        }
    }

    public static class WorkshopInstallations
    {
        /// <summary>索引已安装清单（id → 版本文本）；同 id 取最高版本。</summary>
        public static Dictionary<string, string> IndexById(IEnumerable<InstalledPackInfo> installed)
        {
            // Ids are compared ordinally, so ids that differ only in case stay separate. Null
            // input gives an empty map, and entries without an id are skipped.
            Dictionary<string, string> byId = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (installed == null)
            {
                return byId;
            }
            foreach (InstalledPackInfo item in installed)
            {
                if (item == null || string.IsNullOrEmpty(item.Id))
                {
                    continue;
                }
                string current;
                // The first occurrence of an id is stored as is, even when its version text does
                // not parse.
                if (!byId.TryGetValue(item.Id, out current))
                {
                    byId[item.Id] = item.Version ?? string.Empty;
                    continue;
                }
                SemVersion a = SemVersion.ParseOrNull(current);
                SemVersion b = SemVersion.ParseOrNull(item.Version);
                // A later duplicate wins only when its version parses and the stored one either
                // does not parse or is lower. An unparsable stored version is therefore replaced
                // by the first parsable one, and an unparsable later version never replaces
                // anything.
                if (b != null && (a == null || b > a))
                {
                    byId[item.Id] = item.Version ?? string.Empty;
                }
            }
            return byId;
        }

        /// <summary>评估条目的安装状态；installedVersion 输出实际版本（未安装为 null）。</summary>
        public static WorkshopInstallState Evaluate(WorkshopPackInfo pack, IDictionary<string, string> installedById, out string installedVersion)
        {
            installedVersion = null;
            // A null pack, a null map or an empty id all read as not installed, with
            // installedVersion left null.
            if (pack == null || installedById == null || string.IsNullOrEmpty(pack.Id))
            {
                return WorkshopInstallState.NotInstalled;
            }
            string current;
            if (!installedById.TryGetValue(pack.Id, out current))
            {
                return WorkshopInstallState.NotInstalled;
            }
            // Set before the version comparison, so the caller gets the stored text even when it
            // does not parse.
            installedVersion = current ?? string.Empty;

            SemVersion installed = SemVersion.ParseOrNull(current);
            SemVersion incoming = pack.ParsedVersion;
            if (installed == null || incoming == null)
            {
                // 版本不可比也算已安装，避免误导"可更新"
                return WorkshopInstallState.Installed;
            }
            // An equal or older incoming version reads as Installed, so a downgrade is never
            // offered as an update.
            return incoming > installed ? WorkshopInstallState.UpdateAvailable : WorkshopInstallState.Installed;
        }
    }
}
