/*
 * Parses index text into the list of accepted packs, plus one reason for each skipped entry. It
 * can also collapse repeated ids. TryParse fails as a whole only when the text is not a JSON
 * object with a packs array. Otherwise each element goes to WorkshopPackInfo.TryFromJson on its
 * own, and elements that are not objects reach it as null.
 */
using System.Collections.Generic;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 解析后的 index.json：{"schema":1,"baseUrl":"…","packs":[…]}。
    /// 每条记录走 <see cref="WorkshopPackInfo.TryFromJson"/>；不合格的记录跳过并记下原因，不影响其他条目。
    /// </summary>
    public sealed class WorkshopIndex
    {
        /// <summary>合格的包记录，按索引原顺序。</summary>
        public List<WorkshopPackInfo> Packs { get; private set; }
        /// <summary>被跳过的记录：每条一句原因。</summary>
        public List<string> SkippedEntries { get; private set; }
        /// <summary>相对下载地址的基准（index.json 的 baseUrl，可为空）。</summary>
        public string BaseUrl { get; set; }

        public WorkshopIndex()
        {
            Packs = new List<WorkshopPackInfo>();
            SkippedEntries = new List<string>();
        }

        /// <summary>解析索引文本；不是 JSON 对象或没有 packs 数组时返回 false。</summary>
        public static bool TryParse(string text, out WorkshopIndex index, out string error)
        {
            index = null;
            error = null;
            object root;
            // Null or empty text is reported as invalid JSON, as is text that fails to parse.
            if (string.IsNullOrEmpty(text) || !JsonLite.TryParse(text, out root))
            {
                error = "index.json 不是合法 JSON";
                return false;
            }
            Dictionary<string, object> obj = JsonLite.AsObject(root);
            if (obj == null)
            {
                error = "index.json 根节点不是对象";
                return false;
            }
            object packsValue;
            List<object> packs = JsonLite.TryGet(obj, "packs", out packsValue) ? JsonLite.AsArray(packsValue) : null;
            if (packs == null)
            {
                error = "index.json 缺少 packs 数组";
                return false;
            }
            WorkshopIndex result = new WorkshopIndex();
            // A missing or non-string baseUrl is stored as null.
            result.BaseUrl = JsonLite.GetString(obj, "baseUrl", null);
            for (int i = 0; i < packs.Count; i++)
            {
                WorkshopPackInfo pack;
                string packError;
                if (WorkshopPackInfo.TryFromJson(JsonLite.AsObject(packs[i]), out pack, out packError))
                {
                    result.Packs.Add(pack);
                }
                else
                {
                    // Positions are 1-based and count every element, so the third array item is
                    // reported as entry 3 even if earlier items were skipped.
                    result.SkippedEntries.Add("第 " + (i + 1) + " 条：" + packError);
                }
            }
            index = result;
            return true;
        }

        /// <summary>同一 id 只留最高版本，位置取该 id 第一次出现处。</summary>
        public List<WorkshopPackInfo> DeduplicatedById()
        {
            List<WorkshopPackInfo> result = new List<WorkshopPackInfo>();
            // Ids are compared ordinally, so ids that differ only in case stay separate.
            Dictionary<string, int> positions = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int i = 0; i < Packs.Count; i++)
            {
                WorkshopPackInfo pack = Packs[i];
                int at;
                if (!positions.TryGetValue(pack.Id, out at))
                {
                    positions[pack.Id] = result.Count;
                    result.Add(pack);
                }
                else if (pack.ParsedVersion > result[at].ParsedVersion)
                {
                    // Replacement happens only on a strictly greater version, so equal versions
                    // keep the earlier entry. For example, id a listed at 1.0, 2.0 and 1.5 yields
                    // one a at 2.0, in the slot where 1.0 was.
                    result[at] = pack;
                }
            }
            return result;
        }
    }
}
