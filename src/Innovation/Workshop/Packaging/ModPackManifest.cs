using System.Collections.Generic;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Packaging
{
    /// <summary>一个内容包的清单：写进 zip 内 package.json 与投稿目录 pack.json 的全部字段。</summary>
    public sealed class ModPackManifest
    {
        public string Id;
        public string Name;
        public string Author;
        public string Version;
        public string Summary = string.Empty;
        public List<string> Tags = new List<string>();
        public string License = string.Empty;
        public string Homepage = string.Empty;
        public string MinGameVersion = string.Empty;
        public bool AffectsSimulation = true;
        public bool MultiplayerSafe;
        public bool RequiresScript;
        /// <summary>包文件名：&lt;id&gt;-&lt;version&gt;.zip。</summary>
        public string FileName = string.Empty;
        public string BpVersion = string.Empty;
        public string DevId = string.Empty;
        /// <summary>addon 或 save。</summary>
        public string ContentType = string.Empty;
        public string SaveLevel = string.Empty;
        public string SaveVersion = string.Empty;
        public string SaveFormat = string.Empty;
        /// <summary>投稿目录里的封面文件名（没有为空）。</summary>
        public string Cover = string.Empty;
        /// <summary>投稿目录里的作者头像文件名（没有为空）。</summary>
        public string AuthorAvatar = string.Empty;
        /// <summary>下架凭据（只有派生值）。</summary>
        public DeleteCredential Delete;

        public ModPackManifest(string id, string name, string author, string version)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            Author = author ?? string.Empty;
            Version = version ?? string.Empty;
        }
    }

    /// <summary>包内的一项资源：种类（Script、TextAsset…）、名称与 zip 内路径。</summary>
    public sealed class ModPackResource
    {
        public string Kind;
        public string Name;
        public string Path;

        public ModPackResource(string kind, string name, string path)
        {
            Kind = kind ?? string.Empty;
            Name = name ?? string.Empty;
            Path = path ?? string.Empty;
        }
    }
}
