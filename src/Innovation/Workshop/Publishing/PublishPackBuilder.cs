/*
 * Builds a submission folder for one piece of content, which is either an installed addon zip or a
 * local contraption file. Scan walks both kinds of source and returns one sorted list of
 * PublishItem entries. Validate and CollectWarnings check a PublishDraft, and Export runs them
 * again before it does any file work. Export assembles the package in a uniquely named staging
 * folder under OutputRoot and writes package.json there. It then zips that folder into
 * OutputRoot/<id>-<version>/ next to pack.json, a README and optional images. Staging is removed
 * on every path, and the output folder is removed again if a later step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Innovation.Workshop.Core;
using Innovation.Workshop.Packaging;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 投稿制架构下，把一份内容组装成 &lt;id&gt;-&lt;version&gt;/ 投稿目录的 C# 端工具。
    ///
    /// 可发布来源有两类（见 <see cref="PublishSource"/>）：
    ///   1) 已装 Addon 包：搜 *.zip，读 package.json，
    ///   2) 本地装置：本地 .contraption 文件。
    ///
    /// 派生物都是确定性的：zip 固定条目顺序 + 固定时间戳 + 不压缩。
    /// </summary>
    public static class PublishPackBuilder
    {
        /// <summary>仓库网页地址（投稿引导里展示用）。</summary>
        public static string RepositoryWebUrl
        {
            get
            {
                string url = "https://gitee.com/example-owner/bple-workshop/raw/master/";
                // Everything from the first "/raw/" onward is dropped, so the README links to the
                // repository page rather than to the raw-file base; a value without that segment
                // only loses its trailing slashes.
                int rawIndex = url.IndexOf("/raw/", StringComparison.OrdinalIgnoreCase);
                if (rawIndex > 0)
                {
                    return url.Substring(0, rawIndex);
                }
                return url.TrimEnd('/');
            }
        }

        /// <summary>目录内相对路径：cache/&lt;id&gt;/&lt;version&gt;/</summary>
        public static string ContributionCachePath(string id, string version)
        {
            // Neither part is escaped or checked here; BuildReadme passes a manifest that was
            // built from a draft which already passed Validate.
            return "cache/" + id + "/" + version + "/";
        }

        /// <summary>投稿目录名本身（不带尾斜杠）。</summary>
        public static string ContributionCacheDirectory(string id, string version)
        {
            return "cache/" + id + "/" + version;
        }

        /// <summary>
        /// 扫描所有可发布来源，合并后返回（已装插件在前）。
        /// 两个参数由调用方传入，方便在离线单测里指向临时目录。
        /// </summary>
        public static List<PublishItem> Scan(string addonsDirectory, string contraptionsRoot)
        {
            List<PublishItem> items = new List<PublishItem>();
            ScanAddons(addonsDirectory, items);
            ScanContraptions(contraptionsRoot, items);
            // Items are ordered by the numeric value of PublishSource, then by Name ignoring case.
            // List.Sort is not stable, so two items with the same source and name may come out in
            // either order.
            items.Sort(delegate(PublishItem a, PublishItem b)
            {
                int bySource = a.Source.CompareTo(b.Source);
                if (bySource == 0)
                {
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                }
                return bySource;
            });
            return items;
        }

        private static void ScanAddons(string addonsDirectory, List<PublishItem> items)
        {
            // A null, empty or missing directory simply adds nothing; scanning never reports an
            // error to the caller.
            if (string.IsNullOrEmpty(addonsDirectory) || !Directory.Exists(addonsDirectory))
            {
                return;
            }
            string[] zips;
            try
            {
                // Only zips directly in the folder are considered. If the listing itself fails,
                // the whole addon scan is silently abandoned.
                zips = Directory.GetFiles(addonsDirectory, "*.zip", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return;
            }
            for (int i = 0; i < zips.Length; i++)
            {
                // Each zip is judged on its own, so one damaged or foreign zip does not stop the
                // others from being listed.
                PublishItem item = TryReadAddonItem(zips[i]);
                if (item != null)
                {
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// 只读 zip 内的 package.json（ID/Name/Version/Resources）。
        /// 读不到 package.json 的 zip 不是合法插件包，直接跳过。
        /// </summary>
        private static PublishItem TryReadAddonItem(string zipPath)
        {
            try
            {
                // Any exception from here on, such as a file that is not a zip, a locked file or
                // malformed JSON, ends in the catch block and the zip is skipped.
                using (FileStream stream = File.OpenRead(zipPath))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // The lookup is for an entry named exactly package.json at the archive root; a
                    // copy in a subfolder does not count.
                    ZipArchiveEntry entry = archive.GetEntry("package.json");
                    if (entry == null)
                    {
                        return null;
                    }
                    string text;
                    using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8, true))
                    {
                        text = reader.ReadToEnd();
                    }
                    AddonPackageHeader header = ParseAddonPackageHeader(text);
                    // A header without an Id is rejected. A missing Name falls back to the Id, and
                    // a missing Version becomes empty.
                    if (header == null || string.IsNullOrEmpty(header.Id))
                    {
                        return null;
                    }
                    // Size is the size of the zip on disk, not of the unpacked content.
                    long size = new FileInfo(zipPath).Length;
                    return new PublishItem
                    {
                        Source = PublishSource.InstalledAddon,
                        Id = header.Id,
                        Name = string.IsNullOrEmpty(header.Name) ? header.Id : header.Name,
                        Version = header.Version ?? string.Empty,
                        FullPath = zipPath,
                        Size = size,
                        Note = "已装插件包 · " + FormatSize(size),
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 扫描装置：根目录本身以及其下名为 contraptions* 的子目录。
        /// 只认无扩展名或 .contraption 的文件。
        /// </summary>
        private static void ScanContraptions(string contraptionsRoot, List<PublishItem> items)
        {
            if (string.IsNullOrEmpty(contraptionsRoot) || !Directory.Exists(contraptionsRoot))
            {
                return;
            }
            List<string> directories = new List<string>();
            try
            {
                // Only immediate subfolders whose names start with "contraptions" are added. If
                // listing them fails, the root is skipped as well, because the return happens
                // before the root is inserted.
                directories.AddRange(Directory.GetDirectories(contraptionsRoot, "contraptions*", SearchOption.TopDirectoryOnly));
            }
            catch
            {
                return;
            }
            // The root goes first, so its files are listed before those of the subfolders.
            directories.Insert(0, contraptionsRoot);

            // Paths are compared ignoring case, so the same file reached twice is listed once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int d = 0; d < directories.Count; d++)
            {
                string directory = directories[d];
                string[] files;
                try
                {
                    files = Directory.GetFiles(directory);
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < files.Length; i++)
                {
                    string path = files[i];
                    string fileName = Path.GetFileName(path);
                    // Backup, meta and JSON files are dropped before the extension test. For
                    // example, "car.contraption.bak" ends in .bak and is skipped.
                    if (fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string extension = Path.GetExtension(fileName);
                    // Only a file with no extension or with .contraption passes. "car.txt" fails,
                    // and so does "car.1", because Path.GetExtension reports ".1".
                    bool looksLikeContraption = extension.Length == 0
                        || string.Equals(extension, ".contraption", StringComparison.OrdinalIgnoreCase);
                    if (!looksLikeContraption || !seen.Add(path))
                    {
                        continue;
                    }
                    long size;
                    try
                    {
                        size = new FileInfo(path).Length;
                    }
                    catch
                    {
                        // A file that disappears between listing and reading its length is skipped
                        // instead of failing the scan.
                        continue;
                    }
                    if (size < 8)
                    {
                        // 过小的文件不当作装置
                        continue;
                    }
                    // The suggested Id comes from SuggestId, and Version is always "1.0.0". The
                    // note names the folder the file was found in.
                    string stem = Path.GetFileNameWithoutExtension(fileName);
                    items.Add(new PublishItem
                    {
                        Source = PublishSource.Contraption,
                        Id = SuggestId(stem),
                        Name = stem,
                        Version = "1.0.0",
                        FullPath = path,
                        Size = size,
                        Note = "装置 · " + FormatSize(size) + " · " + Path.GetFileName(directory),
                    });
                }
            }
        }

        /// <summary>把文件名/装置名变成合法 ID：字母或数字起头，只含 [A-Za-z0-9_.-]，最长 64。</summary>
        public static string SuggestId(string stem)
        {
            if (string.IsNullOrEmpty(stem))
            {
                // Null or empty input falls back to a fixed default Id.
                return "myContent";
            }
            StringBuilder sb = new StringBuilder(stem.Length);
            // Copying stops once the builder holds MaxIdLength characters. Every character outside
            // letters, digits, '_', '.' and '-' becomes '-'. For example, "My Car!" becomes
            // "My-Car-".
            for (int i = 0; i < stem.Length && sb.Length < ModPackManifestWriter.MaxIdLength; i++)
            {
                char c = stem[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '.' || c == '-';
                sb.Append(ok ? c : '-');
            }
            // Leading and trailing '-' and '.' are removed, so "My-Car-" becomes "My-Car". An
            // input made only of unsupported characters, such as a name written entirely in
            // Chinese, becomes empty here and falls back to the default.
            string id = sb.ToString().Trim('-', '.');
            if (id.Length == 0)
            {
                return "myContent";
            }
            char first = id[0];
            bool startsWithLetterOrDigit = (first >= 'a' && first <= 'z') || (first >= 'A' && first <= 'Z') || (first >= '0' && first <= '9');
            // After the trim, the first character can only be a letter, a digit or '_', so only a
            // leading underscore triggers the prefix: "_x" becomes "c_x".
            if (!startsWithLetterOrDigit)
            {
                id = "c" + id;
            }
            // The added prefix can push the length one past the maximum, so the Id is cut back to
            // MaxIdLength.
            if (id.Length > ModPackManifestWriter.MaxIdLength)
            {
                id = id.Substring(0, ModPackManifestWriter.MaxIdLength);
            }
            return id;
        }

        /// <summary>
        /// 校验草稿。返回问题列表（空 = 通过）。
        /// 规则复用 Core/ 与 Packaging/ 里已有的判据。
        /// </summary>
        public static List<string> Validate(PublishDraft draft)
        {
            List<string> problems = new List<string>();
            // A null draft yields a single problem. Otherwise every check below runs, so the
            // caller sees all problems at once rather than only the first.
            if (draft == null)
            {
                problems.Add("草稿为空");
                return problems;
            }
            if (!ModPackManifestWriter.IsValidId(draft.Id))
            {
                problems.Add("ID 非法：只能字母/数字/下划线/点/连字符，须以字母或数字开头，最长 64。当前：'" + draft.Id + "'");
            }
            if (string.IsNullOrEmpty(draft.Name))
            {
                problems.Add("名称不能为空");
            }
            if (!ModPackManifestWriter.IsValidVersion(draft.Version))
            {
                problems.Add("版本号非法：须 2–3 段点分数字（如 1.0 或 1.2.3）。当前：'" + draft.Version + "'");
            }
            // The limit counts UTF-16 code units of Summary; null or empty passes.
            if (!string.IsNullOrEmpty(draft.Summary) && draft.Summary.Length > 200)
            {
                problems.Add("简介超过 200 字（当前 " + draft.Summary.Length + "）");
            }
            if (string.IsNullOrEmpty(draft.SourcePath))
            {
                problems.Add("还没有选择要导出的内容");
            }
            else if (!File.Exists(draft.SourcePath) && !Directory.Exists(draft.SourcePath))
            {
                problems.Add("选择的内容已不存在：" + draft.SourcePath);
            }
            if (string.IsNullOrEmpty(draft.OutputRoot))
            {
                problems.Add("没有指定导出目录");
            }
            if (draft.AffectsSimulation && draft.MultiplayerSafe)
            {
                problems.Add("「会影响模拟」与「声明联机安全」互相矛盾：会影响模拟的包不应声明联机安全");
            }
            // 适配段位：填了就必须是认识的值。
            if (!WorkshopBpVariant.IsValid(draft.BpVersion))
            {
                problems.Add("适配版本不认识：只能是 bple / bpss / bprc / bpir（或留空）。当前：'" + draft.BpVersion + "'");
            }
            // The confirmation is compared only when the password itself is acceptable. Both
            // values are normalized by DeleteCredential first and then compared ordinally.
            string passwordProblem = DeleteCredential.DescribePasswordProblem(draft.DeletePassword);
            if (passwordProblem != null)
            {
                problems.Add(passwordProblem);
            }
            else if (!string.Equals(
                     DeleteCredential.NormalizePassword(draft.DeletePassword),
                     DeleteCredential.NormalizePassword(draft.DeletePasswordConfirm),
                     StringComparison.Ordinal))
            {
                problems.Add("两次输入的下架密码不一致（打错就再也下架不了这个包，所以必须再输一遍核对）。");
            }
            return problems;
        }

        /// <summary>警告但不阻断导出。</summary>
        public static List<string> CollectWarnings(PublishDraft draft)
        {
            List<string> warnings = new List<string>();
            if (draft == null)
            {
                // A null draft gives no warnings, because Validate already reports that case.
                return warnings;
            }
            if (string.IsNullOrEmpty(draft.Author))
            {
                warnings.Add("作者名为空：投稿模板与索引都会展示它，建议填上");
            }
            if (draft.AffectsSimulation)
            {
                warnings.Add("标记为「会影响模拟」：该包默认禁止在联机房间启用（改物理/时间尺度会破坏同步）");
            }
            return warnings;
        }

        /// <summary>
        /// 组装投稿目录 OutputRoot/&lt;id&gt;-&lt;version&gt;/ = 内容包 + pack.json + README-投稿.md（可选封面与头像）。
        /// </summary>
        public static PublishResult Export(PublishDraft draft)
        {
            PublishResult result = new PublishResult();
            if (draft == null)
            {
                // The null case returns before any folder is created, so the cleanup in finally
                // has nothing to remove.
                result.Problems.Add("草稿为空");
                result.Message = "导出失败：草稿为空";
                return result;
            }
            // Warnings are collected even when validation fails, so a failed result still carries
            // them.
            result.Problems.AddRange(Validate(draft));
            result.Warnings.AddRange(CollectWarnings(draft));
            if (result.Problems.Count > 0)
            {
                // The message shows only the first problem; the full list stays in Problems.
                result.Message = "导出失败：" + result.Problems[0];
                return result;
            }

            string staging = null;
            string outputDirectory = null;
            bool outputWritten = false;
            try
            {
                // 投稿目录 = OutputRoot/<id>-<version>/；staging 为临时组装目录，结束后删除
                outputDirectory = PathSafety.Combine(draft.OutputRoot, draft.Id + "-" + draft.Version);
                // The Guid suffix gives every run its own staging folder, so two runs, or a
                // leftover folder from an aborted run, cannot collide.
                staging = PathSafety.Combine(draft.OutputRoot, ".staging-" + draft.Id + "-" + Guid.NewGuid().ToString("N"));
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
                Directory.CreateDirectory(staging);

                // BuildContent writes its problems straight into result.Problems. A rejected
                // resource therefore fails the whole export even when BuildContent still returns a
                // result.
                ContentBuildResult content = BuildContent(draft, staging, result.Problems);
                if (result.Problems.Count > 0 || content == null)
                {
                    result.Message = "导出失败：" + (result.Problems.Count > 0 ? result.Problems[0] : "内容打包失败");
                    return result;
                }

                // The flag is set before the folder is created. If anything fails from here on,
                // the folder OutputRoot/<id>-<version> is deleted in finally, together with any
                // folder of the same name that an earlier export left there.
                outputWritten = true;
                Directory.CreateDirectory(outputDirectory);

                ModPackManifest manifest = new ModPackManifest(draft.Id, draft.Name, draft.Author, draft.Version);
                manifest.Summary = draft.Summary;
                // The tags are copied, so the manifest does not share the draft's list.
                manifest.Tags = draft.Tags == null ? new List<string>() : new List<string>(draft.Tags);
                manifest.License = draft.License;
                manifest.Homepage = draft.Homepage;
                manifest.MinGameVersion = draft.MinGameVersion;
                manifest.AffectsSimulation = draft.AffectsSimulation;
                manifest.MultiplayerSafe = draft.MultiplayerSafe;
                manifest.RequiresScript = content.RequiresScript;
                manifest.FileName = draft.Id + "-" + draft.Version + ".zip";
                manifest.BpVersion = WorkshopBpVariant.Normalize(draft.BpVersion);
                manifest.DevId = (draft.DevId ?? string.Empty).Trim();
                // A contraption is declared as "save" content whose level is the Id and whose
                // format is "csv". Every other source is declared as an addon.
                if (draft.Source == PublishSource.Contraption)
                {
                    manifest.ContentType = "save";
                    manifest.SaveLevel = draft.Id;
                    manifest.SaveVersion = draft.SaveVersion ?? string.Empty;
                    manifest.SaveFormat = "csv";
                }
                else
                {
                    manifest.ContentType = "addon";
                }
                // Images are copied directly into the output folder, not into the zip. A missing,
                // empty or failing image leaves its manifest field empty and does not fail the
                // export.
                result.CoverPath = TryCopyImage(draft.CoverImagePath, PathSafety.Combine(outputDirectory, "cover.png"));
                result.AvatarPath = TryCopyImage(draft.AvatarImagePath, PathSafety.Combine(outputDirectory, "avatar.png"));
                manifest.Cover = string.IsNullOrEmpty(result.CoverPath) ? string.Empty : "cover.png";
                manifest.AuthorAvatar = string.IsNullOrEmpty(result.AvatarPath) ? string.Empty : "avatar.png";
                // The README adds its password section only when this credential is non-null.
                manifest.Delete = DeleteCredential.Create(draft.DeletePassword);

                // package.json has to be written into staging before WriteZip runs, so that it
                // lands at the archive root next to content/.
                WriteText(PathSafety.Combine(staging, "package.json"), ModPackManifestWriter.BuildPackageJson(manifest, content.Resources));
                string zipPath = PathSafety.Combine(outputDirectory, manifest.FileName);
                WriteZip(staging, zipPath);
                // pack.json and the README are written outside the zip, so they are not part of
                // the hashed package.
                string packPath = PathSafety.Combine(outputDirectory, "pack.json");
                WriteText(packPath, ModPackManifestWriter.BuildPackJson(manifest));
                string readmePath = PathSafety.Combine(outputDirectory, "README-投稿.md");
                WriteText(readmePath, BuildReadme(manifest));

                result.Success = true;
                result.OutputDirectory = outputDirectory;
                result.ZipPath = zipPath;
                result.PackJsonPath = packPath;
                result.ReadmePath = readmePath;
                // Sha256 and Size describe the zip file exactly as it was written.
                result.Sha256 = Sha256Util.ComputeHexFile(zipPath);
                result.Size = new FileInfo(zipPath).Length;
                result.Delete = manifest.Delete;
                result.Message = "导出成功：" + manifest.FileName + "（" + FormatSize(result.Size) + "）";
                return result;
            }
            catch (Exception exception)
            {
                // Any exception becomes a problem and a failure message, so Export reports
                // failures through its result and does not throw from this block.
                result.Success = false;
                result.Problems.Add(exception.Message);
                result.Message = "导出失败：" + exception.Message;
                return result;
            }
            finally
            {
                // Staging is always removed; the output folder is removed only on a failure after
                // this run began writing it, so a half-written submission never stays behind. An
                // early return before success also triggers the staging cleanup.
                TryDeleteDirectory(staging);
                if (!result.Success && outputWritten)
                {
                    TryDeleteDirectory(outputDirectory);
                }
            }
        }

        /// <summary>
        /// 按来源类型拼出 staging/content/ 下的资源布局，并返回写进 package.json 的资源声明。
        /// </summary>
        private static ContentBuildResult BuildContent(PublishDraft draft, string staging, List<string> problems)
        {
            string contentDirectory = PathSafety.Combine(staging, "content");
            Directory.CreateDirectory(contentDirectory);
            ContentBuildResult result = new ContentBuildResult { Resources = new List<ModPackResource>() };

            if (draft.Source == PublishSource.InstalledAddon)
            {
                // The source zip is read again here instead of relying on what Scan found, so the
                // draft's SourcePath is what counts.
                using (FileStream stream = File.OpenRead(draft.SourcePath))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry header = archive.GetEntry("package.json");
                    if (header == null)
                    {
                        problems.Add("选中的包里没有 package.json，不是一个合法的 Addon 包");
                        return null;
                    }
                    string text;
                    using (StreamReader reader = new StreamReader(header.Open(), Encoding.UTF8, true))
                    {
                        text = reader.ReadToEnd();
                    }
                    AddonPackageHeader headerInfo = ParseAddonPackageHeader(text);
                    if (headerInfo == null || string.IsNullOrEmpty(headerInfo.Id))
                    {
                        problems.Add("选中的包 package.json 解析失败");
                        return null;
                    }
                    if (headerInfo.Resources != null)
                    {
                        HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < headerInfo.Resources.Count; i++)
                        {
                            AddonPackageResource resource = headerInfo.Resources[i];
                            // Entries without a path are skipped without a problem being recorded.
                            if (resource == null || string.IsNullOrEmpty(resource.Path))
                            {
                                continue;
                            }
                            // A path that climbs out with ".." or is absolute is recorded as a
                            // problem. The loop still continues, but Export fails because Problems
                            // is no longer empty.
                            if (PathSafety.HasParentTraversal(resource.Path) || Path.IsPathRooted(resource.Path))
                            {
                                problems.Add("包内资源路径不安全，已拒绝：" + resource.Path);
                                continue;
                            }
                            // The entry is looked up by the exact declared path; a missing entry
                            // is recorded as a problem.
                            ZipArchiveEntry entry = archive.GetEntry(resource.Path);
                            if (entry == null)
                            {
                                problems.Add("包内声明的资源不存在：" + resource.Path);
                                continue;
                            }
                            // Only the file name is kept; a name already used in content/ gets a
                            // numeric suffix so resources from different folders stay separate.
                            string fileName = Path.GetFileName(resource.Path);
                            // Worked example: the paths "a/icon.png", "b/icon.png" and
                            // "c/icon.png" become "icon.png", "icon-2.png" and "icon-3.png". The
                            // third one tries "icon-2.png" first, finds it taken, and moves on to
                            // 3.
                            for (int n = 2; !usedNames.Add(fileName); n++)
                            {
                                fileName = Path.GetFileNameWithoutExtension(resource.Path) + "-" + n + Path.GetExtension(resource.Path);
                            }
                            string target = PathSafety.Combine(contentDirectory, fileName);
                            using (Stream source = entry.Open())
                            using (FileStream output = File.Create(target))
                            {
                                source.CopyTo(output);
                            }
                            // A declared Kind wins; otherwise the kind is guessed from the file
                            // extension. Any resource of kind Script marks the whole package as
                            // needing scripts.
                            string kind = resource.Kind;
                            if (string.IsNullOrEmpty(kind))
                            {
                                kind = ModPackManifestWriter.GuessResourceKind(Path.GetExtension(fileName));
                            }
                            if (string.Equals(kind, "Script", StringComparison.OrdinalIgnoreCase))
                            {
                                result.RequiresScript = true;
                            }
                            // The resource name falls back to the file stem of the declared path.
                            // The recorded path uses the possibly suffixed file name.
                            result.Resources.Add(new ModPackResource(kind,
                                string.IsNullOrEmpty(resource.Name) ? Path.GetFileNameWithoutExtension(resource.Path) : resource.Name,
                                "content/" + fileName));
                        }
                    }
                }
            }
            else
            {
                // 装置来源：源文件原样纳入，资源按文本资源处理
                string target = PathSafety.Combine(contentDirectory, draft.Id + ".contraption");
                // The contraption file is copied unchanged as <id>.contraption, replacing any file
                // already there.
                File.Copy(draft.SourcePath, target, true);
                result.Resources.Add(new ModPackResource("TextAsset",
                    draft.Id,
                    "content/" + draft.Id + ".contraption"));
            }

            // This also catches an addon whose declared resources were all skipped or rejected.
            if (result.Resources.Count == 0)
            {
                problems.Add("包内没有任何资源，拒绝导出空包");
                return null;
            }
            // The list of resources is replaced by whatever SortResources returns.
            result.Resources = ModPackManifestWriter.SortResources(result.Resources);
            return result;
        }

        /// <summary>
        /// 确定性 zip：条目按路径序号排序、固定时间戳、不压缩。
        /// 同一份输入生成的字节完全一致，SHA 才能稳定。
        /// </summary>
        private static void WriteZip(string sourceDirectory, string zipPath)
        {
            string parent = Path.GetDirectoryName(zipPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // Any zip already at the target is deleted first, so the archive is always built from
            // scratch.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            // Files are collected from every level below staging. Because all of them share the
            // staging prefix, the ordinal sort orders them by their relative path.
            List<string> files = new List<string>(Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            DateTime fixedTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            using (FileStream output = File.Create(zipPath))
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Entry names are relative to staging, for example "content/icon.png" or
                    // "package.json".
                    string relative = MakeRelative(sourceDirectory, files[i]);
                    ZipArchiveEntry entry = archive.CreateEntry(relative, CompressionLevel.NoCompression);
                    // Every entry gets the same timestamp, midnight UTC on 1 January 2000, so the
                    // time of the export does not change the bytes.
                    entry.LastWriteTime = new DateTimeOffset(fixedTime);
                    using (Stream target = entry.Open())
                    using (FileStream source = File.OpenRead(files[i]))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        private static string BuildReadme(ModPackManifest manifest)
        {
            // The README's later sections depend on the manifest: one appears only when it
            // requires scripts, one only when it affects simulation, and one only when it carries
            // a delete credential.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# 投稿说明（" + manifest.Id + " " + manifest.Version + "）");
            sb.AppendLine();
            sb.AppendLine("这是游戏内「投稿/导出」生成的目录，**不要手改**，改了要重新导出。");
            sb.AppendLine();
            sb.AppendLine("## 里面有什么");
            sb.AppendLine();
            sb.AppendLine("- `" + manifest.FileName + "` —— 内容包本体。可以先在游戏里用「导入」装上自测。");
            sb.AppendLine("- `pack.json` —— 投稿清单。");
            sb.AppendLine("- `README-投稿.md` —— 本文件。");
            sb.AppendLine();
            sb.AppendLine("## 怎么投稿");
            sb.AppendLine();
            sb.AppendLine("1. 打开仓库：" + RepositoryWebUrl);
            // The folder the README tells the user to create is built by ContributionCachePath
            // from the same Id and Version as the zip name.
            sb.AppendLine("2. 新建目录 `" + ContributionCachePath(manifest.Id, manifest.Version) + "`");
            sb.AppendLine("3. 把 **`" + manifest.FileName + "` 与 `pack.json`** 两个文件放进去");
            sb.AppendLine("   （注意：不要放 README，也不要放其它文件）");
            sb.AppendLine("4. 提 Pull Request，CI 会校验并把结果贴成评论");
            sb.AppendLine("5. 合并后维护者重新生成索引，你的包就对所有玩家可见");
            sb.AppendLine();
            sb.AppendLine("## 三个名字必须完全一致（最常见的打回原因）");
            sb.AppendLine();
            sb.AppendLine("```");
            sb.AppendLine("cache/" + manifest.Id + "/" + manifest.Version + "/     ← 目录名");
            sb.AppendLine("pack.json 的 \"id\" / \"version\"                ← 清单字段");
            sb.AppendLine("zip 内 package.json 的 \"ID\"                   ← 包内标识");
            sb.AppendLine("```");
            sb.AppendLine();
            if (manifest.RequiresScript)
            {
                sb.AppendLine("## ⚠\uFE0F 这个包含脚本");
                sb.AppendLine();
                sb.AppendLine("包里有 `.cs` 脚本，安装后会**以游戏进程权限直接运行**（Roslyn 编译执行，没有沙箱）。");
                sb.AppendLine("所以脚本型包走**人工白名单**，审核会慢一些。");
                sb.AppendLine();
            }
            if (manifest.AffectsSimulation)
            {
                sb.AppendLine("## 这个包会影响模拟");
                sb.AppendLine();
                sb.AppendLine("`affectsSimulation` 为 true，**默认禁止在联机房间启用**——");
                sb.AppendLine("改物理/时间尺度会让两端同步失稳，也最容易被用来作弊。");
                sb.AppendLine();
            }
            if (manifest.Delete != null)
            {
                sb.AppendLine("## 🔑 下架密码（务必自己记住）");
                sb.AppendLine();
                sb.AppendLine("pack.json 里带一份 `delete` 凭据：在游戏里点「下架这个包」时必须输入上传时设的密码。");
                sb.AppendLine("凭据里**没有明文密码**，只有 PBKDF2 派生值与 salt，所以**密码丢了没法找回**，");
                sb.AppendLine("也只能请仓库维护者手工删掉这个目录。");
                sb.AppendLine();
            }
            sb.AppendLine("## 提交前自检");
            sb.AppendLine();
            sb.AppendLine("- [ ] 包内**不含**任何游戏官方素材（关卡 `.unity3d`、`level_*_loader.prefab`、官方音频等）");
            sb.AppendLine("- [ ] 已在本地装进游戏、实际跑过一次");
            sb.AppendLine("- [ ] 版本号比上一版大（同 ID 重复版本会被 CI 打回）");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>最小化解析已装插件包的 package.json。</summary>
        private static AddonPackageHeader ParseAddonPackageHeader(string text)
        {
            Dictionary<string, object> root;
            try
            {
                // A parse failure or a missing root object yields null, and both callers treat
                // null as an invalid package.
                root = JsonLite.ParseObject(text);
            }
            catch
            {
                return null;
            }
            if (root == null)
            {
                return null;
            }
            AddonPackageHeader header = new AddonPackageHeader();
            // For each field the English key is tried first and the alternative key second. An
            // empty English value also falls through to the alternative key.
            header.Id = FirstNonEmpty(JsonLite.GetString(root, "ID"), JsonLite.GetString(root, "id"));
            header.Name = FirstNonEmpty(JsonLite.GetString(root, "Name"), JsonLite.GetString(root, "名称"));
            header.Version = FirstNonEmpty(JsonLite.GetString(root, "Version"), JsonLite.GetString(root, "版本"));
            header.Resources = new List<AddonPackageResource>();
            object resourcesValue;
            // Because of the short-circuit, if "Resources" is present the alternative key is never
            // tried, even when "Resources" is not an array.
            if (JsonLite.TryGet(root, "Resources", out resourcesValue) || JsonLite.TryGet(root, "资源列表", out resourcesValue))
            {
                List<object> array = JsonLite.AsArray(resourcesValue);
                if (array != null)
                {
                    for (int i = 0; i < array.Count; i++)
                    {
                        // Array items that are not objects are skipped.
                        Dictionary<string, object> resource = JsonLite.AsObject(array[i]);
                        if (resource == null)
                        {
                            continue;
                        }
                        header.Resources.Add(new AddonPackageResource
                        {
                            Kind = FirstNonEmpty(JsonLite.GetString(resource, "Kind"), JsonLite.GetString(resource, "类型")),
                            Name = FirstNonEmpty(JsonLite.GetString(resource, "Name"), JsonLite.GetString(resource, "名称")),
                            Path = FirstNonEmpty(JsonLite.GetString(resource, "Path"), JsonLite.GetString(resource, "路径")),
                        });
                    }
                }
            }
            // Resources is never null in the returned header; it may be empty.
            return header;
        }

        private static string FirstNonEmpty(string a, string b)
        {
            // When a is empty, b is returned as it is, which may itself be null or empty.
            return string.IsNullOrEmpty(a) ? b : a;
        }

        /// <summary>两个绝对路径 → 相对路径。规范化后再比较，兼容大小写与分隔符差异。</summary>
        private static string MakeRelative(string root, string fullPath)
        {
            // Both paths are normalized before the comparison, and the prefix test ignores case.
            // For example, root ".../.staging-x" and file ".../.staging-x/content/a.png" give
            // "content/a.png". A file outside the root gives only its file name.
            string normalizedRoot = PathSafety.Normalize(root).TrimEnd('/');
            string normalizedPath = PathSafety.Normalize(fullPath);
            if (normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedPath.Substring(normalizedRoot.Length + 1);
            }
            return Path.GetFileName(normalizedPath);
        }

        private static void WriteText(string path, string text)
        {
            // 无 BOM
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                writer.Write(text);
            }
        }

        private static string TryCopyImage(string sourcePath, string targetPath)
        {
            try
            {
                // A missing source, an empty source or a failing copy all return an empty string.
                // Success returns the target path, and an existing target is overwritten.
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                {
                    return string.Empty;
                }
                if (new FileInfo(sourcePath).Length <= 0)
                {
                    return string.Empty;
                }
                string parent = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                File.Copy(sourcePath, targetPath, true);
                return targetPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            // Null or empty paths, such as a staging path that was never assigned, are ignored,
            // and deletion errors are swallowed.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // 清理失败不影响结果
            }
        }

        private static string FormatSize(long bytes)
        {
            // For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB".
            // The decimal separator follows the current culture.
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("0.0") + " KB";
            }
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// This is what BuildContent hands back to Export: the sorted resource list, and whether
        /// any resource is a script.
        /// </summary>
        private sealed class ContentBuildResult
        {
            public List<ModPackResource> Resources;
            public bool RequiresScript;
        }

        /// <summary>
        /// These are the fields read from a package.json, each already resolved from the English or
        /// the alternative key.
        /// </summary>
        private sealed class AddonPackageHeader
        {
            public string Id;
            public string Name;
            public string Version;
            public List<AddonPackageResource> Resources;
        }

        private sealed class AddonPackageResource
        {
            public string Kind;
            public string Name;
            public string Path;
        }
    }
}
