/*
 * Parses, compares and prints dotted numeric versions of one to four segments. TryParse accepts
 * only plain digit segments. CompareTo orders versions segment by segment, reading missing
 * segments as zero, and ToString joins the stored segments back together.
 */
namespace Innovation.Updater
{
    using System;
    using System.Globalization;

    /// <summary>
    /// 递进版本号：X.X.X.X，每一段都是从零开始的数字
    /// </summary>
    public sealed class UpdateVersion : IComparable<UpdateVersion>
    {
        // 定义里有四级，再往里写视为非法
        private const int MaxSegments = 4;

        private readonly int[] m_segments;

        private UpdateVersion(int[] segments)
        {
            m_segments = segments;
        }

        public static bool TryParse(string text, out UpdateVersion version)
        {
            version = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] pieces = text.Trim().Split('.');
            // For example, "1.2.3.4.5" has five pieces and is rejected, while " 1.2 " is trimmed
            // and kept as two segments.
            if (pieces.Length == 0 || pieces.Length > MaxSegments)
            {
                return false;
            }

            int[] segments = new int[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i].Trim();
                // 只认纯数字段，负号与小数点一律判废，避免与定义错位的格式混判
                if (piece.Length == 0 || piece.Length > 9)
                {
                    return false;
                }

                int value;
                // The nine-digit cap limits values to 999999999, below int.MaxValue, so parsing
                // cannot overflow. NumberStyles.None also rejects inner spaces, and inputs such as
                // "1..2" or "1." fail earlier on their empty piece.
                if (!int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }
                segments[i] = value;
            }

            version = new UpdateVersion(segments);
            return true;
        }

        public static UpdateVersion ParseOrNull(string text)
        {
            UpdateVersion parsed;
            return TryParse(text, out parsed) ? parsed : null;
        }

        public int CompareTo(UpdateVersion other)
        {
            // A null other ranks below every version.
            if (other == null)
            {
                return 1;
            }

            // Comparing over the longer length makes 1.2 equal to 1.2.0.0. Segments compare as
            // numbers, so 1.10 is greater than 1.9. The result is normalised to -1, 0 or 1.
            int length = Math.Max(m_segments.Length, other.m_segments.Length);
            for (int i = 0; i < length; i++)
            {
                int delta = Segment(i).CompareTo(other.Segment(i));
                if (delta != 0)
                {
                    return delta > 0 ? 1 : -1;
                }
            }
            return 0;
        }

        // 少的一段按零补齐
        private int Segment(int index)
        {
            return index >= 0 && index < m_segments.Length ? m_segments[index] : 0;
        }

        public override string ToString()
        {
            // Prints the segments as stored, so 1.2 and 1.2.0 compare equal but print differently.
            string[] pieces = new string[m_segments.Length];
            for (int i = 0; i < m_segments.Length; i++)
            {
                pieces[i] = m_segments[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(".", pieces);
        }
    }
}
