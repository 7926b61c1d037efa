using System;
using System.Collections.Generic;
using System.Text;
using Innovation.Workshop.Core;
using Innovation.Workshop.Publishing;

namespace Innovation.Workshop.Packaging
{
    /// <summary>
    /// 清单的规则与写出：ID / 版本号的格式、资源种类的猜测与排序、
    /// 插件包的 package.json（{"ID","Name","Version","Resources":[{"Kind","Name","Path"}]}）与投稿的 pack.json。
    /// </summary>
    public static class ModPackManifestWriter
    {
        public const int MaxIdLength = 64;

        /// <summary>字母或数字开头，只含字母、数字、下划线、点、连字符，最长 64。</summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || !IsAsciiLetterOrDigit(id[0]))
            {
                return false;
            }
            for (int i = 1; i < id.Length; i++)
            {
                char c = id[i];
                if (!IsAsciiLetterOrDigit(c) && c != '_' && c != '.' && c != '-')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>2 到 3 段点分数字，如 1.0 或 1.2.3。</summary>
        public static bool IsValidVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }
            string[] segments = version.Split('.');
            if (segments.Length < 2 || segments.Length > 3)
            {
                return false;
            }
            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i].Length == 0 || segments[i].Length > 9 || !SemVersion.IsDigits(segments[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsAsciiLetterOrDigit(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }

        /// <summary>按扩展名（带不带点都行）猜资源种类：.cs 是 Script，图片 Texture2D，声音 AudioClip，其余 TextAsset。</summary>
        public static string GuessResourceKind(string extension)
        {
            switch ((extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant())
            {
                case "cs":
                    return "Script";
                case "png":
                case "jpg":
                case "jpeg":
                    return "Texture2D";
                case "wav":
                case "ogg":
                case "mp3":
                    return "AudioClip";
                default:
                    return "TextAsset";
            }
        }

        /// <summary>按路径（再按种类、名称）排成固定顺序，返回新列表。</summary>
        public static List<ModPackResource> SortResources(List<ModPackResource> resources)
        {
            List<ModPackResource> sorted = resources == null ? new List<ModPackResource>() : new List<ModPackResource>(resources);
            sorted.RemoveAll(r => r == null);
            sorted.Sort(delegate (ModPackResource a, ModPackResource b)
            {
                int cmp = string.CompareOrdinal(a.Path, b.Path);
                if (cmp == 0)
                {
                    cmp = string.CompareOrdinal(a.Kind, b.Kind);
                }
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Name, b.Name);
            });
            return sorted;
        }

        /// <summary>zip 内的 package.json：插件管理器按它登记包与资源。</summary>
        public static string BuildPackageJson(ModPackManifest manifest, List<ModPackResource> resources)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"ID\": ").Append(GiteeJson.Quote(manifest.Id)).Append(",\n");
            sb.Append("  \"Name\": ").Append(GiteeJson.Quote(manifest.Name)).Append(",\n");
            sb.Append("  \"Version\": ").Append(GiteeJson.Quote(manifest.Version)).Append(",\n");
            sb.Append("  \"Resources\": [");
            List<ModPackResource> list = resources ?? new List<ModPackResource>();
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    {\"Kind\": ").Append(GiteeJson.Quote(list[i].Kind))
                  .Append(", \"Name\": ").Append(GiteeJson.Quote(list[i].Name))
                  .Append(", \"Path\": ").Append(GiteeJson.Quote(list[i].Path)).Append('}');
            }
            sb.Append(list.Count > 0 ? "\n  ]\n" : "]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// 投稿目录的 pack.json：索引条目用的键（id、name、version、contentType、bpVersion…），
        /// 封面 cover、作者头像 authorAvatar（投稿目录里的文件名），以及下架凭据 delete（只有派生值）。
        /// </summary>
        public static string BuildPackJson(ModPackManifest manifest)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"schema\": 1,\n");
            Field(sb, "id", manifest.Id);
            Field(sb, "name", manifest.Name);
            Field(sb, "author", manifest.Author);
            Field(sb, "version", manifest.Version);
            Field(sb, "summary", manifest.Summary);
            Field(sb, "fileName", manifest.FileName);
            sb.Append("  \"tags\": [");
            List<string> tags = manifest.Tags ?? new List<string>();
            for (int i = 0; i < tags.Count; i++)
            {
                sb.Append(i == 0 ? string.Empty : ", ").Append(GiteeJson.Quote(tags[i]));
            }
            sb.Append("],\n");
            Field(sb, "license", manifest.License);
            Field(sb, "homepage", manifest.Homepage);
            Field(sb, "minGameVersion", manifest.MinGameVersion);
            sb.Append("  \"affectsSimulation\": ").Append(manifest.AffectsSimulation ? "true" : "false").Append(",\n");
            sb.Append("  \"multiplayerSafe\": ").Append(manifest.MultiplayerSafe ? "true" : "false").Append(",\n");
            sb.Append("  \"requiresScript\": ").Append(manifest.RequiresScript ? "true" : "false").Append(",\n");
            if (WorkshopBpVariant.IsKnown(manifest.BpVersion))
            {
                Field(sb, "bpVersion", WorkshopBpVariant.Normalize(manifest.BpVersion));
            }
            if (!string.IsNullOrEmpty(manifest.DevId))
            {
                Field(sb, "devId", manifest.DevId);
            }
            if (string.Equals(manifest.ContentType, "save", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("  \"save\": {\"level\": ").Append(GiteeJson.Quote(manifest.SaveLevel ?? string.Empty))
                  .Append(", \"version\": ").Append(GiteeJson.Quote(manifest.SaveVersion ?? string.Empty))
                  .Append(", \"format\": ").Append(GiteeJson.Quote(manifest.SaveFormat ?? string.Empty)).Append("},\n");
            }
            Field(sb, "cover", manifest.Cover);
            Field(sb, "authorAvatar", manifest.AuthorAvatar);
            if (manifest.Delete != null)
            {
                sb.Append("  \"delete\": ").Append(manifest.Delete.BuildJson("  ")).Append(",\n");
            }
            sb.Append("  \"contentType\": ").Append(GiteeJson.Quote(manifest.ContentType ?? string.Empty)).Append('\n');
            sb.Append("}\n");
            return sb.ToString();
        }

        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append("  ").Append(GiteeJson.Quote(key)).Append(": ").Append(GiteeJson.Quote(value ?? string.Empty)).Append(",\n");
        }
    }
}
