/*
 * Describes one entry of the workshop index and builds it from a parsed JSON object. TryFromJson
 * rejects records lacking an id, a name, a parsable version, a url or a valid hash, returning the
 * first missing piece as the error. Otherwise it fills the optional fields, using defaults where
 * they are absent. The resulting object feeds installation: its hash and size drive the
 * installer's checks, and AllSourceUrls gives a trimmed, de-duplicated list of its own addresses.
 */
using System;
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 工坊条目的信封清单（index.json 中的一条记录）。
    /// </summary>
    public sealed class WorkshopPackInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }           // 原始版本文本
        public SemVersion ParsedVersion { get; set; } // 解析后的语义版本
        public string Summary { get; set; }
        public string MinGameVersion { get; set; }
        public string[] GameVersions { get; set; }
        /// <summary>
        /// Zero when the record has no size field; the installer treats 0 as no declared size.
        /// </summary>
        public long Size { get; set; }
        public string Sha256 { get; set; }            // 小写 64 位十六进制
        public string Url { get; set; }               // 首选下载地址
        public string[] Mirrors { get; set; }         // 回退地址
        public string[] Tags { get; set; }
        public bool AffectsSimulation { get; set; }
        /// <summary>作者是否显式声明了 affectsSimulation。</summary>
        public bool AffectsSimulationDeclared { get; set; }
        public bool MultiplayerSafe { get; set; }
        /// <summary>作者是否显式声明了 multiplayerSafe。</summary>
        public bool MultiplayerSafeDeclared { get; set; }
        public bool RequiresScript { get; set; }      // 含脚本逻辑
        public string BpVersion { get; set; }
        /// <summary>删除凭证（index.json 的 delete 字段）；解析失败为 null。</summary>
        public DeleteCredential Delete { get; set; }
        public bool NotIndexed { get; set; }
        public string CoverUrl { get; set; }
        public string AvatarUrl { get; set; }
        public string DevId { get; set; }
        /// <summary>装置类目的标识（index.json 字段 componentCode）；普通包为空。</summary>
        public string ComponentCode { get; set; }
        public string ContentType { get; set; }
        public string SaveLevel { get; set; }
        public string SaveVersion { get; set; }
        public string SaveFormat { get; set; }
        /// <summary>条目是否带删除能力：delete 字段存在且是对象即 true，不校验其形态。</summary>
        public bool HasDeleteCredential { get; set; }
        /// <summary>条目是否为存档类包（contentType=save，不区分大小写）。</summary>
        public bool IsSavePack
        {
            get { return string.Equals(ContentType, "save", StringComparison.OrdinalIgnoreCase); }
        }
        public string License { get; set; }
        public string Homepage { get; set; }
        public string UpdatedAt { get; set; }

        public WorkshopPackInfo()
        {
            // New instances start with empty arrays rather than null.
            GameVersions = new string[0];
            Mirrors = new string[0];
            Tags = new string[0];
            // Defaults are cautious: a pack counts as affecting simulation and as not multiplayer
            // safe until the record says otherwise.
            AffectsSimulation = true;
            MultiplayerSafe = false;
        }

        /// <summary>sha256 是否合法（64 位十六进制）</summary>
        public bool HasValidSha256
        {
            get { return Sha256Util.IsHex64(Sha256); }
        }

        /// <summary>候选下载源列表（Url 优先，Mirrors 回退，保序去重）。
        /// 只是原样读字段；安装时的下载源顺序由 WorkshopEndpointPlan.ResolveDownloadSources 决定。</summary>
        public List<string> AllSourceUrls()
        {
            // Example: Url ' a ' with mirrors 'a', '' and 'b' gives a, b. Entries are trimmed,
            // blanks are dropped, and a mirror equal to the primary address is skipped.
            List<string> result = new List<string>();
            AddSource(result, Url);
            if (Mirrors != null)
            {
                for (int i = 0; i < Mirrors.Length; i++)
                {
                    AddSource(result, Mirrors[i]);
                }
            }
            return result;
        }

        private static void AddSource(List<string> list, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            string trimmed = url.Trim();
            // The duplicate check runs on the trimmed text, so copies that differ only by
            // surrounding spaces collapse into one.
            if (trimmed.Length == 0 || list.Contains(trimmed))
            {
                return;
            }
            list.Add(trimmed);
        }

        /// <summary>
        /// 从解析后的 JSON 对象构造。最低字段不全或版本/sha256 非法 → 拒绝（返回 false）。
        /// </summary>
        public static bool TryFromJson(Dictionary<string, object> obj, out WorkshopPackInfo pack, out string error)
        {
            pack = null;
            error = null;
            if (obj == null)
            {
                error = "记录不是 JSON 对象";
                return false;
            }
            // Required fields are checked in a fixed order: id, name, version, url, sha256. The
            // first one that is missing or invalid becomes the error.
            string id = JsonLite.GetString(obj, "id", null);
            if (string.IsNullOrEmpty(id))
            {
                error = "缺少 id";
                return false;
            }
            string name = JsonLite.GetString(obj, "name", null);
            if (string.IsNullOrEmpty(name))
            {
                error = "缺少 name";
                return false;
            }
            string versionText = JsonLite.GetString(obj, "version", null);
            // The raw version text is kept alongside the parsed form, so the default file name and
            // the install message use exactly what the record wrote.
            SemVersion version = SemVersion.ParseOrNull(versionText);
            if (version == null)
            {
                error = "version 缺失或不是点分数字版本: '" + versionText + "'";
                return false;
            }
            string url = JsonLite.GetString(obj, "url", null);
            if (string.IsNullOrEmpty(url))
            {
                error = "缺少 url";
                return false;
            }
            string sha256 = JsonLite.GetString(obj, "sha256", null);
            // The raw value is validated first. The stored copy is trimmed and lowercased, so
            // later ordinal comparisons see one form.
            if (!Sha256Util.IsHex64(sha256))
            {
                error = "sha256 缺失或不是 64 位小写十六进制";
                return false;
            }

            WorkshopPackInfo info = new WorkshopPackInfo();
            info.Id = id;
            info.Name = name;
            info.Author = JsonLite.GetString(obj, "author", null);
            info.Version = versionText;
            info.ParsedVersion = version;
            info.Summary = JsonLite.GetString(obj, "summary", null);
            info.MinGameVersion = JsonLite.GetString(obj, "minGameVersion", null);
            info.GameVersions = JsonLite.GetStringArray(obj, "gameVersions");
            info.Size = JsonLite.GetLong(obj, "size", 0);
            info.Sha256 = sha256.Trim().ToLowerInvariant();
            info.Url = url.Trim();
            info.Mirrors = JsonLite.GetStringArray(obj, "mirrors");
            info.Tags = JsonLite.GetStringArray(obj, "tags");
            info.License = JsonLite.GetString(obj, "license", null);
            info.Homepage = JsonLite.GetString(obj, "homepage", null);
            info.UpdatedAt = JsonLite.GetString(obj, "updatedAt", null);
            bool affectsSimulation;
            info.AffectsSimulationDeclared = JsonLite.TryGetBool(obj, "affectsSimulation", out affectsSimulation);
            // An undeclared affectsSimulation keeps the cautious true, and the Declared flag lets
            // callers tell a default apart from the author's choice.
            info.AffectsSimulation = info.AffectsSimulationDeclared ? affectsSimulation : true;
            bool multiplayerSafe;
            info.MultiplayerSafeDeclared = JsonLite.TryGetBool(obj, "multiplayerSafe", out multiplayerSafe);
            // multiplayerSafe becomes true only when it is declared and true. requiresScript below
            // follows the same rule, so an absent flag never opts a pack in.
            info.MultiplayerSafe = info.MultiplayerSafeDeclared && multiplayerSafe;
            bool requiresScript;
            info.RequiresScript = JsonLite.TryGetBool(obj, "requiresScript", out requiresScript) && requiresScript;
            info.CoverUrl = JsonLite.GetString(obj, "coverUrl", null);
            info.AvatarUrl = JsonLite.GetString(obj, "avatarUrl", null);
            info.DevId = JsonLite.GetString(obj, "devId", null);
            info.ComponentCode = JsonLite.GetString(obj, "componentCode", null);
            info.ContentType = JsonLite.GetString(obj, "contentType", null);
            info.BpVersion = WorkshopBpVariant.Normalize(JsonLite.GetString(obj, "bpVersion", null));
            object saveValue;
            // The save block is read only when it is an object; otherwise the three save fields
            // stay null.
            if (JsonLite.TryGet(obj, "save", out saveValue))
            {
                Dictionary<string, object> save = JsonLite.AsObject(saveValue);
                if (save != null)
                {
                    info.SaveLevel = JsonLite.GetString(save, "level", null);
                    info.SaveVersion = JsonLite.GetString(save, "version", null);
                    info.SaveFormat = JsonLite.GetString(save, "format", null);
                }
            }
            // 只表达"带删除能力"：字段在且是对象即 true。
            object deleteValue;
            info.HasDeleteCredential = JsonLite.TryGet(obj, "delete", out deleteValue)
                && JsonLite.AsObject(deleteValue) != null;
            // 解析失败 → Delete 保持 null。
            DeleteCredential deleteCredential;
            // Delete is filled only when the object also parses as a credential, so
            // HasDeleteCredential can be true while Delete is still null.
            if (info.HasDeleteCredential
                && DeleteCredential.TryFromJson(JsonLite.AsObject(deleteValue), out deleteCredential))
            {
                info.Delete = deleteCredential;
            }
            pack = info;
            return true;
        }
    }
}
