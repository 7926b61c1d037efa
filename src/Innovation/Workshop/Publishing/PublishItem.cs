/*
 * Describes one publishable item found on this machine by source kind, id, name, version, size,
 * full path and a free-text note.
 */
namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 一个可供发布的项目（载具或存档）在本机的索引条目。
    /// 纯数据类，零 UnityEngine 依赖，离线测试可直接构造。
    /// </summary>
    public sealed class PublishItem
    {
        public PublishSource Source;
        /// <summary>pack.json 的 <c>id</c>。</summary>
        public string Id = string.Empty;
        public string Name = string.Empty;
        public string Version = string.Empty;
        public long Size;
        public string FullPath = string.Empty;
        public string Note = string.Empty;

        /// <summary>
        /// For example, Name "Car", Id "car" and Version "1.2" give "Car (car 1.2)"; empty fields
        /// still leave the spaces and brackets in place.
        /// </summary>
        public override string ToString() => Name + " (" + Id + " " + Version + ")";
    }
}
