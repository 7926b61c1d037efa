namespace Innovation.Workshop.Publishing
{
    /// <summary>可发布内容的来源；已装插件排在装置前面（扫描结果按此排序）。</summary>
    public enum PublishSource
    {
        /// <summary>Addons 下已装的插件包（zip）。</summary>
        InstalledAddon = 0,
        /// <summary>本地装置存档。</summary>
        Contraption = 1,
        /// <summary><see cref="InstalledAddon"/> 的别名。</summary>
        Installed = InstalledAddon,
        /// <summary><see cref="InstalledAddon"/> 的别名。</summary>
        Plugin = InstalledAddon
    }
}
