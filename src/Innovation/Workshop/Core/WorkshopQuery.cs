/*
 * Filters, sorts and summarizes workshop packs for a search view. Apply keeps packs that pass both
 * the free-text query (Matches) and the exact tag filter (MatchesTag), then orders them with Sort,
 * which keeps the incoming order for ties. A query is either plain text, matched ignoring case
 * against id, name, author, summary and tags, or a field:term form whose English or Chinese prefix
 * narrows the search to one field. CollectTags counts tag use across packs to build a tag list
 * ordered by popularity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Innovation.Workshop.Core
{
    public static class WorkshopQuery
    {
        /// <summary>
        /// True only for a non-empty trimmed string made entirely of ASCII digits. For example, "
        /// 123 " passes, while "12a", "-1" and full-width digits do not.
        /// </summary>
        public static bool IsNumericQuery(string query)
        {
            string q = (query ?? string.Empty).Trim();
            if (q.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < q.Length; i++)
            {
                if (q[i] < '0' || q[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Matches(WorkshopPackInfo pack, string query)
        {
            if (pack == null)
            {
                return false;
            }
            // An empty or whitespace-only query matches every non-null pack.
            string q = (query ?? string.Empty).Trim();
            if (q.Length == 0)
            {
                return true;
            }
            string field;
            string term;
            // A recognized field prefix replaces the generic search completely, so "author:x"
            // never matches on name.
            if (TryParseFieldQuery(q, out field, out term))
            {
                return MatchesField(pack, field, term);
            }
            // An all-digit query also matches as a case-sensitive prefix of DevId or
            // ComponentCode, so "12" matches code 1234. If neither matches, it still falls through
            // to the substring search.
            if (IsNumericQuery(q))
            {
                if (StartsWithOrdinal(pack.DevId, q) || StartsWithOrdinal(pack.ComponentCode, q))
                {
                    return true;
                }
            }
            return Contains(pack.Id, q)
                || Contains(pack.Name, q)
                || Contains(pack.Author, q)
                || Contains(pack.Summary, q)
                || ContainsTag(pack, q);
        }

        /// <summary>
        /// Splits on the first ASCII colon. The full-width colon is used only when there is no
        /// ASCII colon at all.
        /// </summary>
        public static bool TryParseFieldQuery(string query, out string field, out string term)
        {
            field = null;
            term = null;
            if (string.IsNullOrEmpty(query))
            {
                return false;
            }
            int colon = query.IndexOf(':');
            if (colon < 0)
            {
                colon = query.IndexOf('：');
            }
            // A colon at position 0 leaves no prefix, so ":abc" stays plain text.
            if (colon <= 0)
            {
                return false;
            }
            string prefix = query.Substring(0, colon).Trim();
            if (prefix.Length == 0 || prefix.Length > 8)
            {
                return false;
            }
            field = NormalizeField(prefix);
            if (field == null)
            {
                return false;
            }
            // The term may be empty, as in "code:". MatchesField gives empty terms their own
            // meaning.
            term = query.Substring(colon + 1).Trim();
            return true;
        }

        /// <summary>
        /// Maps aliases to a canonical field name, ignoring case, and returns null for unknown
        /// prefixes.
        /// </summary>
        private static string NormalizeField(string prefix)
        {
            switch (prefix.Trim().ToLowerInvariant())
            {
                case "作者":
                case "author":
                case "a":
                    return "author";
                case "名称":
                case "名字":
                case "name":
                case "n":
                    return "name";
                case "简介":
                case "summary":
                case "s":
                    return "summary";
                case "id":
                    return "id";
                case "码":
                case "组件码":
                case "code":
                    return "code";
                case "开发者":
                case "dev":
                case "devid":
                    return "dev";
                case "标签":
                case "tag":
                case "tags":
                    return "tag";
                default:
                    return null;
            }
        }

        private static bool MatchesField(WorkshopPackInfo pack, string field, string term)
        {
            switch (field)
            {
                case "author":
                    return Contains(pack.Author, term);
                case "name":
                    // A name search also looks at the id.
                    return Contains(pack.Name, term) || Contains(pack.Id, term);
                case "summary":
                    return Contains(pack.Summary, term);
                case "id":
                    return Contains(pack.Id, term);
                case "code":
                    // An empty code or dev term means "has any value", so "dev:" lists only packs
                    // that have a DevId.
                    if (string.IsNullOrEmpty(term))
                    {
                        return !string.IsNullOrEmpty(pack.ComponentCode);
                    }
                    return Contains(pack.ComponentCode, term) || StartsWithOrdinal(pack.ComponentCode, term);
                case "dev":
                    if (string.IsNullOrEmpty(term))
                    {
                        return !string.IsNullOrEmpty(pack.DevId);
                    }
                    return Contains(pack.DevId, term) || StartsWithOrdinal(pack.DevId, term);
                case "tag":
                    // An empty tag term matches every pack. Otherwise, any tag containing the term
                    // matches.
                    return string.IsNullOrEmpty(term) || ContainsTag(pack, term);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unlike the query's tag search, this needs a whole tag equal to the filter, ignoring
        /// case. Filter "map" does not match tag "maps", and an empty filter matches everything.
        /// </summary>
        public static bool MatchesTag(WorkshopPackInfo pack, string tag)
        {
            if (pack == null)
            {
                return false;
            }
            string t = (tag ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return true;
            }
            if (pack.Tags == null)
            {
                return false;
            }
            for (int i = 0; i < pack.Tags.Length; i++)
            {
                if (string.Equals(pack.Tags[i], t, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<WorkshopPackInfo> Apply(IEnumerable<WorkshopPackInfo> packs, string query, string tag, WorkshopSortMode sort)
        {
            var result = new List<WorkshopPackInfo>();
            if (packs == null)
            {
                return result;
            }
            // Null packs are dropped, and both filters must pass. The surviving packs keep their
            // input order until Sort runs.
            foreach (WorkshopPackInfo pack in packs)
            {
                if (pack == null)
                {
                    continue;
                }
                if (!Matches(pack, query))
                {
                    continue;
                }
                if (!MatchesTag(pack, tag))
                {
                    continue;
                }
                result.Add(pack);
            }
            Sort(result, sort);
            return result;
        }

        public static void Sort(List<WorkshopPackInfo> packs, WorkshopSortMode sort)
        {
            if (packs == null || packs.Count < 2 || sort == WorkshopSortMode.Default)
            {
                return;
            }
            // List.Sort is not stable, so each pack's starting index is recorded and used to break
            // ties. This keeps equal packs in their original order. If the same pack object
            // appears twice, its later index is the one stored.
            var originalOrder = new Dictionary<WorkshopPackInfo, int>();
            for (int i = 0; i < packs.Count; i++)
            {
                originalOrder[packs[i]] = i;
            }
            packs.Sort(delegate (WorkshopPackInfo a, WorkshopPackInfo b)
            {
                int cmp = Compare(a, b, sort);
                if (cmp != 0)
                {
                    return cmp;
                }
                int oa;
                int ob;
                originalOrder.TryGetValue(a, out oa);
                originalOrder.TryGetValue(b, out ob);
                return oa.CompareTo(ob);
            });
        }

        /// <summary>
        /// Tags are trimmed and grouped ignoring case, keeping the first spelling seen. For
        /// example, "Map", "map" and "MAP" count as one entry "Map" with count 3. Empty tags are
        /// skipped.
        /// </summary>
        public static List<string> CollectTags(IEnumerable<WorkshopPackInfo> packs, int max)
        {
            var names = new List<string>();
            var counts = new List<int>();
            if (packs != null)
            {
                foreach (WorkshopPackInfo pack in packs)
                {
                    if (pack == null || pack.Tags == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < pack.Tags.Length; i++)
                    {
                        string raw = (pack.Tags[i] ?? string.Empty).Trim();
                        if (raw.Length == 0)
                        {
                            continue;
                        }
                        int existing = -1;
                        for (int k = 0; k < names.Count; k++)
                        {
                            if (string.Equals(names[k], raw, StringComparison.OrdinalIgnoreCase))
                            {
                                existing = k;
                                break;
                            }
                        }
                        if (existing >= 0)
                        {
                            counts[existing] = counts[existing] + 1;
                        }
                        else
                        {
                            names.Add(raw);
                            counts.Add(1);
                        }
                    }
                }
            }
            var indices = new List<int>();
            for (int i = 0; i < names.Count; i++)
            {
                indices.Add(i);
            }
            // Sorts by count descending, then by name ignoring case, then by first-seen position,
            // so ties always come out in the same order.
            indices.Sort(delegate (int a, int b)
            {
                int cmp = counts[b].CompareTo(counts[a]);
                if (cmp != 0)
                {
                    return cmp;
                }
                cmp = string.Compare(names[a], names[b], StringComparison.OrdinalIgnoreCase);
                if (cmp == 0)
                {
                    return a.CompareTo(b);
                }
                return cmp;
            });
            var result = new List<string>();
            // A max of zero or less returns every tag. Otherwise only the first max entries are
            // returned.
            for (int i = 0; i < indices.Count && (max <= 0 || result.Count < max); i++)
            {
                result.Add(names[indices[i]]);
            }
            return result;
        }

        /// <summary>
        /// Modes not listed return 0, which leaves the original-order tiebreak in charge.
        /// </summary>
        private static int Compare(WorkshopPackInfo a, WorkshopPackInfo b, WorkshopSortMode sort)
        {
            switch (sort)
            {
                case WorkshopSortMode.NameAscending:
                    return NameCompare(a, b);
                case WorkshopSortMode.VersionDescending:
                    return -VersionCompare(a, b);
                case WorkshopSortMode.SizeDescending:
                    return b.Size.CompareTo(a.Size);
                case WorkshopSortMode.UpdatedDescending:
                    // UpdatedKey turns dates into fixed-width UTC text, so ordinal comparison
                    // follows time order. The negation puts newest first, and packs without a date
                    // (empty key) sort last.
                    return -string.Compare(UpdatedKey(a), UpdatedKey(b), StringComparison.Ordinal);
                default:
                    return 0;
            }
        }

        private static int NameCompare(WorkshopPackInfo a, WorkshopPackInfo b)
        {
            // Name falls back to Id, then to empty. Packs with equal names are ordered by Id.
            string na = a.Name ?? a.Id ?? string.Empty;
            string nb = b.Name ?? b.Id ?? string.Empty;
            int cmp = string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0)
            {
                return cmp;
            }
            return string.Compare(a.Id ?? string.Empty, b.Id ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static int VersionCompare(WorkshopPackInfo a, WorkshopPackInfo b)
        {
            SemVersion va = a.ParsedVersion;
            SemVersion vb = b.ParsedVersion;
            // A pack without a parsed version ranks below any pack that has one. After the
            // negation in Compare, such packs sort last.
            if (va == null && vb == null)
            {
                return 0;
            }
            if (va == null)
            {
                return -1;
            }
            if (vb == null)
            {
                return 1;
            }
            return va.CompareTo(vb);
        }

        private static string UpdatedKey(WorkshopPackInfo pack)
        {
            string raw = pack.UpdatedAt;
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            DateTimeOffset parsed;
            // AdjustToUniversal and UtcDateTime put every offset on one timeline, so "10:00+02:00"
            // and "08:00Z" on the same day produce the same key.
            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return parsed.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            // Text that does not parse is kept as it is and compared by plain character order
            // against the normalized keys.
            return raw;
        }

        private static bool StartsWithOrdinal(string value, string prefix)
        {
            // A case-sensitive prefix test in which a null or empty value never matches.
            return !string.IsNullOrEmpty(value) && value.StartsWith(prefix, StringComparison.Ordinal);
        }

        private static bool Contains(string haystack, string needle)
        {
            // A case-insensitive substring test. A null or empty haystack never matches, while an
            // empty needle matches any non-empty haystack.
            return !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsTag(WorkshopPackInfo pack, string needle)
        {
            if (pack.Tags == null)
            {
                return false;
            }
            for (int i = 0; i < pack.Tags.Length; i++)
            {
                if (Contains(pack.Tags[i], needle))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
