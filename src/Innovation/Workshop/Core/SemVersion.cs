/*
 * An immutable dotted-number version, parsed from text and compared segment by segment.
 * ParseOrNull accepts only segments of ASCII digits, keeps the trimmed text for display, and
 * stores the numbers. CompareTo pads the shorter version with zeros. The static Compare and the <
 * and > operators build null ordering on top of CompareTo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 点分数字版本（1、1.2、1.2.3…）。按段比数字，缺的段当 0：1.2 &lt; 1.10，1.0 与 1.0.0 相等。
    /// </summary>
    public sealed class SemVersion : IComparable<SemVersion>
    {
        private readonly int[] m_parts;

        public string Text { get; private set; }

        private SemVersion(string text, int[] parts)
        {
            Text = text;
            m_parts = parts;
        }

        /// <summary>解析版本文本；不是点分数字（或某段超出 int）时返回 null。</summary>
        public static SemVersion ParseOrNull(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            string trimmed = text.Trim();
            // Splitting "1..2" or "1." produces an empty segment, and the test below rejects it.
            string[] segments = trimmed.Split('.');
            List<int> parts = new List<int>();
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                int value;
                // IsDigits rules out signs, spaces and non-ASCII digits, so TryParse only fails on
                // overflow. For example, "99999999999" returns null.
                if (segment.Length == 0 || !IsDigits(segment)
                    || !int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }
                parts.Add(value);
            }
            return new SemVersion(trimmed, parts.ToArray());
        }

        internal static bool IsDigits(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        public int CompareTo(SemVersion other)
        {
            if (other == null)
            {
                // Any version sorts after null, matching the static Compare.
                return 1;
            }
            int count = Math.Max(m_parts.Length, other.m_parts.Length);
            for (int i = 0; i < count; i++)
            {
                // Comparing 1.2 with 1.10 finds 2 against 10 in the second segment and returns -1.
                // Comparing 1.0 with 1.0.0 pads the missing segment with 0 and returns 0.
                int a = i < m_parts.Length ? m_parts[i] : 0;
                int b = i < other.m_parts.Length ? other.m_parts[i] : 0;
                if (a != b)
                {
                    return a.CompareTo(b);
                }
            }
            return 0;
        }

        /// <summary>null 排在任何版本之前。</summary>
        public static int Compare(SemVersion a, SemVersion b)
        {
            if (a == null)
            {
                return b == null ? 0 : -1;
            }
            return a.CompareTo(b);
        }

        /// <summary>
        /// Only &lt; and &gt; are overloaded, so == is still reference equality. Value equality
        /// needs CompareTo(...) == 0, as PlatformFilter uses.
        /// </summary>
        public static bool operator >(SemVersion a, SemVersion b) { return Compare(a, b) > 0; }
        public static bool operator <(SemVersion a, SemVersion b) { return Compare(a, b) < 0; }

        public override string ToString()
        {
            return Text;
        }
    }
}
