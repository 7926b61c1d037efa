/*
 * Holds the optional mirror settings read from mirror.json: alternative index addresses, download
 * roots, and switches that turn off built-in hosts. Parse never fails on bad text; it falls back
 * to an empty configuration and, for invalid JSON or a non-object root, records why in LoadError.
 * AllIndexMirrors then flattens the index addresses into one ordered, duplicate-free list of
 * candidates.
 */
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 镜像配置（mirror.json：换镜像改配置文件，不改代码）。
    ///
    /// mirror.json 形态：
    /// {
    ///   "schema": 1,
    ///   "indexUrl": "https://镜像/index.json",   // 可选：换掉整条 index.json 地址
    ///   "indexMirrors": ["地址1", "地址2"],   // 可选：索引回退地址
    ///   "downloadRoot": "https://镜像/files/", // 可选
    ///   "giteeRoot": "...",  // 可选
    ///   "pagesRoot": "...",  // 可选
    ///   "rawRoot": "...",    // 可选
    ///   "disableGitHub": false, "disableGitee": false            // 可选
    /// }
    /// </summary>
    public sealed class WorkshopMirrorConfig
    {
        /// <summary>支持的 mirror.json 版本。</summary>
        public const int SupportedSchema = 1;

        /// <summary>整条索引的主地址。</summary>
        public string IndexUrl { get; set; }
        /// <summary>索引回退地址：多条按序。</summary>
        public string[] IndexMirrors { get; set; }
        /// <summary>下载主根覆盖。</summary>
        public string DownloadRoot { get; set; }
        public string GiteeRoot { get; set; }
        public string PagesRoot { get; set; }
        public string RawRoot { get; set; }
        public bool DisableGitHub { get; set; }
        public bool DisableGitee { get; set; }
        /// <summary>非空 = 文本存在但解析失败（仍按空配置处理）。</summary>
        public string LoadError { get; set; }

        /// <summary>
        /// Only index addresses count as a custom mirror. Download roots and disable switches alone
        /// leave this false, and whitespace-only entries are ignored.
        /// </summary>
        public bool HasCustomMirror
        {
            get
            {
                if (!string.IsNullOrEmpty(IndexUrl) && IndexUrl.Trim().Length > 0)
                {
                    return true;
                }
                if (IndexMirrors != null)
                {
                    for (int i = 0; i < IndexMirrors.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(IndexMirrors[i]) && IndexMirrors[i].Trim().Length > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public WorkshopMirrorConfig()
        {
            // Starts as an empty array so callers can loop over IndexMirrors without a null check.
            IndexMirrors = new string[0];
        }

        public static WorkshopMirrorConfig Empty()
        {
            return new WorkshopMirrorConfig();
        }

        /// <summary>
        /// 解析 mirror.json 文本。文本为空/只有空白 → 返回空配置（视为“没有镜像配置”）。
        /// 容错解析：字段缺失一律用默认值；未知字段忽略。
        /// </summary>
        public static WorkshopMirrorConfig Parse(string json)
        {
            WorkshopMirrorConfig config = new WorkshopMirrorConfig();
            // Blank text means there is no mirror file at all, so LoadError stays null; invalid
            // JSON, by contrast, sets it.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
            {
                return config;
            }
            object root;
            if (!JsonLite.TryParse(json, out root))
            {
                config.LoadError = "mirror.json 不是合法 JSON，已退回内置端点";
                return config;
            }
            Dictionary<string, object> obj = JsonLite.AsObject(root);
            if (obj == null)
            {
                config.LoadError = "mirror.json 根节点不是对象，已退回内置端点";
                return config;
            }
            // String fields are trimmed but not turned into null. A value of only spaces becomes
            // an empty string, while a missing field stays null.
            config.IndexUrl = Trimmed(JsonLite.GetString(obj, "indexUrl", null));
            config.IndexMirrors = Clean(JsonLite.GetStringArray(obj, "indexMirrors"));
            config.DownloadRoot = Trimmed(JsonLite.GetString(obj, "downloadRoot", null));
            config.GiteeRoot = Trimmed(JsonLite.GetString(obj, "giteeRoot", null));
            config.PagesRoot = Trimmed(JsonLite.GetString(obj, "pagesRoot", null));
            config.RawRoot = Trimmed(JsonLite.GetString(obj, "rawRoot", null));
            bool disableGitHub;
            // Each switch is true only when the field exists, reads as a boolean, and is true. A
            // missing or non-boolean field leaves the switch off.
            config.DisableGitHub = JsonLite.TryGetBool(obj, "disableGitHub", out disableGitHub) && disableGitHub;
            bool disableGitee;
            config.DisableGitee = JsonLite.TryGetBool(obj, "disableGitee", out disableGitee) && disableGitee;
            return config;
        }

        /// <summary>把配置里的索引地址并入一份候选顺序（去重、保序）。</summary>
        public List<string> AllIndexMirrors()
        {
            // Example: IndexUrl A with mirrors B, A, B gives A, B. Matching is by exact text, so
            // addresses that differ in case or by a trailing slash are kept apart.
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(IndexUrl))
            {
                result.Add(IndexUrl);
            }
            if (IndexMirrors != null)
            {
                for (int i = 0; i < IndexMirrors.Length; i++)
                {
                    if (!string.IsNullOrEmpty(IndexMirrors[i]) && !result.Contains(IndexMirrors[i]))
                    {
                        result.Add(IndexMirrors[i]);
                    }
                }
            }
            return result;
        }

        private static string Trimmed(string value)
        {
            return value == null ? null : value.Trim();
        }

        /// <summary>
        /// Drops null entries and entries that trim to nothing; kept entries are stored trimmed.
        /// </summary>
        private static string[] Clean(string[] values)
        {
            List<string> result = new List<string>();
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    string cleaned = Trimmed(values[i]);
                    if (!string.IsNullOrEmpty(cleaned))
                    {
                        result.Add(cleaned);
                    }
                }
            }
            return result.ToArray();
        }
    }
}
