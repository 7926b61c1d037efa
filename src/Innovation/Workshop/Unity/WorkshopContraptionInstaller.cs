/*
 * Installs contraptions shipped in workshop package zips and removes them again, along with the
 * package zip itself. TryInstall asks ReadContraptions for the contraptions, and that method uses
 * ReadResources to read the resource list registered in package.json. Only registered paths that
 * pass its filters are read from the zip. The text of the first match is written into the folder
 * chosen by ResolveContraptionDirectory, under the level name after PathSafety sanitization.
 * DeleteContraptionSave removes that same sanitized name plus two backup suffixes, so both methods
 * must keep deriving the file name the same way. The install and delete methods catch exceptions
 * and report each outcome as a one-line message rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// 工坊的"装置"补装：从插件包（zip）里按 package.json 登记的资源找出 *.contraption，
    /// 落成装置文件放进游戏的 contraptions 目录；卸载时再把它收走。
    /// </summary>
    public static class WorkshopContraptionInstaller
    {
        /// <summary>
        /// In-memory contraption read from the zip. Name is the registered name or, failing that,
        /// the file name without extension; Text is the whole entry, decoded as UTF-8 unless a
        /// byte-order mark says otherwise.
        /// </summary>
        private sealed class ContraptionEntry
        {
            public string Name;
            public string Text;
        }

        /// <summary>
        /// One item from package.json's resource list, filled from either the English or the
        /// Chinese key. Either field may be null when neither key is present.
        /// </summary>
        private sealed class ContraptionResource
        {
            public string Name;
            public string Path;
        }

        /// <summary>
        /// 把随插件包带的装置落到 contraptions 目录。
        /// 返回给玩家看的一行结果；null 表示包不存在或包里没带装置。
        /// </summary>
        public static string TryInstall(string packagePath, WorkshopPackInfo pack)
        {
            // The outer catch turns any failure into a failure message instead of letting it
            // propagate, including an invalid zip thrown from ReadContraptions or a disk write
            // error.
            try
            {
                if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
                {
                    return null;
                }

                // Only found[0] is installed; later matches are read but not written. Zero matches
                // returns null, which also covers a missing or unparseable package.json.
                List<ContraptionEntry> found = ReadContraptions(packagePath);
                if (found.Count == 0)
                {
                    return null;
                }

                string directory = ResolveContraptionDirectory();
                if (string.IsNullOrEmpty(directory))
                {
                    return "装置补装跳过：取不到装置的存放目录";
                }

                // Creates the contraptions folder if it is missing; does nothing when it already
                // exists.
                Directory.CreateDirectory(directory);

                // 落盘文件名优先用协议 ID；没有协议 ID 时退回装置名。
                string levelName = FirstNonEmpty(pack == null ? null : pack.Id, found[0].Name);
                if (string.IsNullOrEmpty(levelName))
                {
                    return "装置补装跳过：无法确定目标关卡名";
                }

                string fileBase;
                // The sanitized name becomes the file name as-is, with no extension appended. For
                // example, if "my-level" passes unchanged, the target is <dir>/my-level.
                // DeleteContraptionSave relies on this same mapping.
                if (!PathSafety.TrySanitizeFileName(levelName, out fileBase))
                {
                    return "装置补装跳过：关卡名不能安全地作为文件名（" + levelName + "）";
                }
                string destPath = Path.Combine(directory, fileBase);

                // 同名装置已存在且非空、且还没有 .before-workshop.bak 时先备份再覆盖；已有的备份保留不动；备份失败就不覆盖。
                if (File.Exists(destPath) && new FileInfo(destPath).Length > 0)
                {
                    // Because an existing backup is never replaced, repeated installs keep the
                    // file that was there before the first workshop install, not an earlier
                    // workshop version.
                    string backup = destPath + ".before-workshop.bak";
                    try
                    {
                        if (!File.Exists(backup)) File.Copy(destPath, backup, false);
                    }
                    catch
                    {
                        return "装置补装跳过：无法备份现有装置（" + destPath + "），为安全起见没有覆盖";
                    }
                }

                // UTF-8 无 BOM。
                File.WriteAllText(destPath, found[0].Text, new UTF8Encoding(false));

                int parts = CountNonEmptyLines(found[0].Text);
                // The message shows only the last folder name, e.g. "contraptionsA/my-level", not
                // the full data path. The part count is the number of non-blank lines in the text.
                string folder = Path.GetFileName(directory);
                return "装置已安装到 " + folder + "/" + fileBase + "（" + parts + " 个零件）";
            }
            catch (Exception ex)
            {
                return "装置补装失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 卸包时把 contraptions 目录下名为 levelName 的装置存档收走，
        /// 连同它的 .bak 和 .before-workshop.bak 一起删。
        /// </summary>
        public static string DeleteContraptionSave(string levelName)
        {
            // Deletions are not rolled back. If a later File.Delete throws, files removed earlier
            // stay removed and the catch still reports failure.
            try
            {
                if (string.IsNullOrEmpty(levelName))
                {
                    return "没指定关卡名，没有删除任何东西";
                }

                string directory = ResolveContraptionDirectory();
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    return "装置目录不存在，没有删除任何东西";
                }

                string fileBase;
                if (!PathSafety.TrySanitizeFileName(levelName, out fileBase))
                {
                    return "关卡名不能安全地作为文件名，没有删除任何东西（" + levelName + "）";
                }

                // The empty suffix targets the contraption file itself. The order only affects the
                // order of names listed in the success message.
                string[] variants = { "", ".bak", ".before-workshop.bak" };
                List<string> removed = new List<string>();
                for (int i = 0; i < variants.Length; i++)
                {
                    string full = Path.Combine(directory, fileBase + variants[i]);
                    if (File.Exists(full))
                    {
                        File.Delete(full);
                        removed.Add(Path.GetFileName(full));
                    }
                }
                if (removed.Count == 0)
                {
                    // 包没带装置是常见情况，不是异常。
                    return "没有找到 " + fileBase + " 的装置存档（可能已经删过了）";
                }
                return "已删除装置存档：" + string.Join("、", removed.ToArray()) + "（在 " + Path.GetFileName(directory) + "/ 下）";
            }
            catch (Exception ex)
            {
                return "删除装置存档失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 卸载包文件本身：只删 Addons/ 下 ID 对应的那一份 {id}.zip，
        /// 这个目录里的其他 zip 不碰。
        /// </summary>
        public static string DeleteInstalledPackage(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    return "没指定包 ID，没有删除任何东西";
                }

                string addons = INAddonManager.DataPath;
                if (string.IsNullOrEmpty(addons) || !Directory.Exists(addons))
                {
                    return "Addons 目录不存在，没有删除任何东西";
                }

                string fileBase;
                if (!PathSafety.TrySanitizeFileName(id, out fileBase))
                {
                    return "包 ID 不能安全地作为文件名，没有删除任何东西（" + id + "）";
                }
                // Only the exact sanitized "{id}.zip" is targeted. For example, id "abc" maps to
                // Addons/abc.zip, and no other file in Addons is touched.
                string path = Path.Combine(addons, fileBase + ".zip");
                if (!File.Exists(path))
                {
                    return "Addons 下没有 " + fileBase + ".zip（可能已经删过了）";
                }

                File.Delete(path);
                return "已删除插件包文件 Addons/" + fileBase + ".zip";
            }
            catch (Exception ex)
            {
                return "删除插件包文件失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 按 INSettings.VersionType 选 contraptions 目录：0 无后缀，1 为 O，2 为 A，其他为 B。
        /// </summary>
        public static string ResolveContraptionDirectory()
        {
            // Returns null while the game data root is unset; TryInstall and DeleteContraptionSave
            // both treat that as "no directory".
            string data = INUnity.DataPath;
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            string suffix;
            // Examples: VersionType 2 gives <data>/contraptionsA and 0 gives <data>/contraptions.
            // Any value outside 0–2, negatives included, gives contraptionsB.
            switch (INSettings.VersionType)
            {
                case 2: suffix = "A"; break;
                case 1: suffix = "O"; break;
                case 0: suffix = string.Empty; break;
                default: suffix = "B"; break;
            }
            return Path.Combine(data, "contraptions" + suffix);
        }

        /// <summary>
        /// Throws if the file is not a readable zip, and the caller catches it. Returns an empty
        /// list when package.json is absent. The result keeps package.json's registration order,
        /// which decides which entry TryInstall picks.
        /// </summary>
        private static List<ContraptionEntry> ReadContraptions(string packagePath)
        {
            List<ContraptionEntry> result = new List<ContraptionEntry>();
            using (FileStream stream = File.OpenRead(packagePath))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // 以 package.json 的登记为准：按登记的相对路径取文件（区分大小写）。
                // 登记了而 zip 里找不到的条目跳过。
                ZipArchiveEntry packageEntry = zip.GetEntry("package.json");
                if (packageEntry == null)
                {
                    return result;
                }

                List<ContraptionResource> resources = ReadResources(packageEntry);
                for (int i = 0; i < resources.Count; i++)
                {
                    ContraptionResource resource = resources[i];
                    // Skips a path that is empty, does not end in .contraption (checked
                    // case-insensitively), contains parent traversal, or is rooted. Only relative
                    // paths inside the archive are ever looked up.
                    if (string.IsNullOrEmpty(resource.Path) ||
                        !resource.Path.EndsWith(".contraption", StringComparison.OrdinalIgnoreCase) ||
                        PathSafety.HasParentTraversal(resource.Path) ||
                        Path.IsPathRooted(resource.Path))
                    {
                        continue;
                    }
                    ZipArchiveEntry entry = zip.GetEntry(resource.Path);
                    if (entry == null)
                    {
                        continue;
                    }
                    // BOM detection is on, so a byte-order mark in the zipped file is consumed and
                    // not carried into the installed file, which TryInstall writes without one.
                    using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8, true))
                    {
                        result.Add(new ContraptionEntry
                        {
                            Name = string.IsNullOrEmpty(resource.Name) ? Path.GetFileNameWithoutExtension(resource.Path) : resource.Name,
                            Text = reader.ReadToEnd()
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every failure mode yields an empty list rather than an exception: a JSON parse error, a
        /// null root, a missing list key or a non-array value. Only reading the package.json stream
        /// itself is unguarded. Non-object items are skipped, and their siblings are still kept.
        /// </summary>
        private static List<ContraptionResource> ReadResources(ZipArchiveEntry packageEntry)
        {
            List<ContraptionResource> result = new List<ContraptionResource>();
            string json;
            using (StreamReader reader = new StreamReader(packageEntry.Open(), Encoding.UTF8, true))
            {
                json = reader.ReadToEnd();
            }

            Dictionary<string, object> root;
            try
            {
                root = JsonLite.ParseObject(json);
            }
            catch
            {
                return result;
            }
            if (root == null)
            {
                return result;
            }

            object raw;
            // The && short-circuits, so the Chinese key is tried only when the English one is
            // absent. When both keys exist, the English list wins.
            if (!JsonLite.TryGet(root, "Resources", out raw) && !JsonLite.TryGet(root, "资源列表", out raw))
            {
                return result;
            }

            List<object> resources = JsonLite.AsArray(raw);
            if (resources == null)
            {
                return result;
            }
            for (int i = 0; i < resources.Count; i++)
            {
                Dictionary<string, object> one = JsonLite.AsObject(resources[i]);
                if (one == null)
                {
                    continue;
                }
                result.Add(new ContraptionResource
                {
                    Name = FirstNonEmpty(JsonLite.GetString(one, "Name", null), JsonLite.GetString(one, "名称", null)),
                    Path = FirstNonEmpty(JsonLite.GetString(one, "Path", null), JsonLite.GetString(one, "路径", null))
                });
            }
            return result;
        }

        /// <summary>
        /// Splits on '\n' and trims each piece, which makes CRLF text count correctly. For example,
        /// "a\r\n\r\nb\n" splits into "a\r", "\r", "b" and "", and counts 2.
        /// </summary>
        private static int CountNonEmptyLines(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int count = 0;
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                if (line.Trim().Length > 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Null and empty both count as empty. The second value is returned unchecked and may
        /// itself be null or empty, which callers test for.
        /// </summary>
        private static string FirstNonEmpty(string first, string second)
        {
            return string.IsNullOrEmpty(first) ? second : first;
        }
    }
}
