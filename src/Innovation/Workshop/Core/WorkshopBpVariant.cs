/*
 * Lists the known bpVersion codes and normalizes codes before matching, so checks ignore case and
 * surrounding spaces. An empty code counts as valid and means "not declared".
 */
using System;

namespace Innovation.Workshop.Core
{
    /// <summary>包所适配的游戏版本变体（index.json / pack.json 的 bpVersion）。</summary>
    public static class WorkshopBpVariant
    {
        /// <summary>认识的变体代码，顺序即面板筛选的循环顺序。</summary>
        public static readonly string[] All = { "bple", "bpss", "bprc", "bpir" };

        /// <summary>去空白、转小写；null 变空串。</summary>
        public static string Normalize(string code)
        {
            return (code ?? string.Empty).Trim().ToLowerInvariant();
        }

        public static bool IsKnown(string code)
        {
            return Array.IndexOf(All, Normalize(code)) >= 0;
        }

        /// <summary>留空或认识的代码都算合法。</summary>
        public static bool IsValid(string code)
        {
            string normalized = Normalize(code);
            return normalized.Length == 0 || IsKnown(normalized);
        }
    }
}
