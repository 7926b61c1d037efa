/*
 * Path helpers for keeping workshop files under a chosen root. IsInsideOrEqual normalizes both
 * paths and compares them case-insensitively against the parent plus a trailing slash, so a
 * sibling such as /a/bc is not taken as inside /a/b. Combine, TrySanitizeFileName and
 * HasParentTraversal work on the strings alone. Normalize goes through Path.GetFullPath.
 */
using System;
using System.IO;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 路径安全：规范化（绝对路径、正斜杠、无尾斜杠）、包含判断、拼接与文件名净化。
    /// 比较不分大小写，宁可把"可能在里面"判成在里面。
    /// </summary>
    public static class PathSafety
    {
        private static readonly char[] s_badNameChars = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>绝对路径、分隔符统一为 '/'、去掉尾斜杠；空输入返回空串。</summary>
        public static string Normalize(string path)
        {
            // Whitespace-only input counts as empty, which is what lets IsInsideOrEqual reject it.
            if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
            {
                return string.Empty;
            }
            // GetFullPath resolves a relative path against the process's current directory and
            // collapses "." and ".." segments before the separators are unified.
            string full = Path.GetFullPath(path.Trim()).Replace('\\', '/');
            // "C:/games/" becomes "C:/games". A drive root "C:/" keeps its slash, and "/" stays
            // because its length is 1.
            while (full.Length > 1 && full.EndsWith("/", StringComparison.Ordinal) && !full.EndsWith(":/", StringComparison.Ordinal))
            {
                full = full.Substring(0, full.Length - 1);
            }
            return full;
        }

        /// <summary>child 是否就是 parent 或位于其下；任一为空返回 false。</summary>
        public static bool IsInsideOrEqual(string parent, string child)
        {
            string p = Normalize(parent);
            string c = Normalize(child);
            if (p.Length == 0 || c.Length == 0)
            {
                return false;
            }
            if (string.Equals(p, c, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Only a root such as "/" or "C:/" already ends with a slash. Adding another slash
            // there would make every child fail the prefix test.
            string prefix = p.EndsWith("/", StringComparison.Ordinal) ? p : p + "/";
            return c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>把相对部分接到根下；相对部分开头的分隔符去掉，不会整条替换根。</summary>
        public static string Combine(string root, string relative)
        {
            // Leading separators are stripped because Path.Combine returns a rooted second
            // argument unchanged. Combine("C:/w", "/x") therefore stays under C:/w instead of
            // becoming "/x".
            string rel = (relative ?? string.Empty).TrimStart('/', '\\');
            if (string.IsNullOrEmpty(root))
            {
                return rel;
            }
            // ".." segments pass through unchanged. HasParentTraversal or IsInsideOrEqual is what
            // detects them.
            return rel.Length == 0 ? root : Path.Combine(root, rel);
        }

        /// <summary>
        /// 纯文件名检查：去首尾空白后不能为空、不能是 . 或 ..，不能含分隔符、盘符冒号、通配符或控制字符。
        /// </summary>
        public static bool TrySanitizeFileName(string name, out string safe)
        {
            safe = null;
            string trimmed = (name ?? string.Empty).Trim();
            // "." and ".." name directories rather than files, so they are refused even though
            // they contain no bad character.
            if (trimmed.Length == 0 || trimmed == "." || trimmed == ".." || trimmed.IndexOfAny(s_badNameChars) >= 0)
            {
                return false;
            }
            for (int i = 0; i < trimmed.Length; i++)
            {
                // Control characters such as tab or newline are refused in addition to the fixed
                // list above.
                if (char.IsControl(trimmed[i]))
                {
                    return false;
                }
            }
            safe = trimmed;
            return true;
        }

        /// <summary>路径里是否有某一段是 ".."（两种分隔符都算）。</summary>
        public static bool HasParentTraversal(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // Both separators split segments, and each segment is trimmed. " .. " counts as a
            // traversal, but "..." or "a.." does not.
            string[] segments = path.Split('/', '\\');
            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i].Trim() == "..")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
