using System;
using System.Collections.Generic;
using System.IO;
using Innovation.Workshop.Unity;

namespace Innovation.Workshop.Identity
{
    /// <summary>
    /// 本机的公开资料：昵称、头像、快捷删除密码与开发者密码（派生开发者 ID），
    /// 存在 <see cref="WorkshopPaths.ProfilePath" />；头像复制到 <see cref="WorkshopPaths.AvatarPath" />。
    /// </summary>
    public static class WorkshopProfile
    {
        private sealed class Data
        {
            public string Name = string.Empty;
            public string ShortcutPassword = string.Empty;
            public string DevPassword = string.Empty;
            public string AvatarUploadedSha = string.Empty;
        }

        private static Data Load()
        {
            return IdFile.Read<Data>(WorkshopPaths.ProfilePath);
        }

        private static void Save(Data data)
        {
            IdFile.Write(WorkshopPaths.ProfilePath, data);
        }

        public static string Name
        {
            get { return Load().Name ?? string.Empty; }
        }

        public static string ShortcutPassword
        {
            get { return Load().ShortcutPassword ?? string.Empty; }
            set { Data d = Load(); d.ShortcutPassword = value ?? string.Empty; Save(d); }
        }

        public static string DevPassword
        {
            get { return Load().DevPassword ?? string.Empty; }
        }

        /// <summary>由开发者密码派生；没设密码时为空串。</summary>
        public static string DevId
        {
            get { return WorkshopDeveloperId.FromPassword(DevPassword); }
        }

        public static bool HasDevId
        {
            get { return !string.IsNullOrEmpty(DevId); }
        }

        /// <summary>已随投稿上传过的头像的 SHA-256，免得重传。</summary>
        public static string AvatarUploadedSha
        {
            get { return Load().AvatarUploadedSha ?? string.Empty; }
            set { Data d = Load(); d.AvatarUploadedSha = value ?? string.Empty; Save(d); }
        }

        /// <summary>本机头像文件；没有头像时为空串。</summary>
        public static string AvatarPath
        {
            get { return File.Exists(WorkshopPaths.AvatarPath) ? WorkshopPaths.AvatarPath : string.Empty; }
        }

        public static void Update(string name, string shortcutPassword, string devPassword)
        {
            Data d = Load();
            d.Name = (name ?? string.Empty).Trim();
            d.ShortcutPassword = shortcutPassword ?? string.Empty;
            d.DevPassword = devPassword ?? string.Empty;
            Save(d);
        }

        /// <summary>把图片复制成本机头像；返回保存的路径，失败为 null。</summary>
        public static string SetAvatarFromFile(string path)
        {
            try
            {
                string target = WorkshopPaths.AvatarPath;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(path, target, true);
                return target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ClearAvatar()
        {
            if (File.Exists(WorkshopPaths.AvatarPath))
            {
                File.Delete(WorkshopPaths.AvatarPath);
            }
            AvatarUploadedSha = string.Empty;
        }
    }

    /// <summary>
    /// 开发者 ID：由开发者密码派生的 8 位数字（同一密码总得同一 ID），可被数字搜索。
    /// </summary>
    public static class WorkshopDeveloperId
    {
        public static string FromPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password));
            ulong value = BitConverter.ToUInt64(hash, 0) % 100000000UL;
            return value.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 记下的快捷删除凭据：每个包 ID 一份（只有盐与哈希，不含密码）。
    /// </summary>
    public static class WorkshopShortcutStore
    {
        public static void Set(string path, string id, Core.DeleteCredential credential)
        {
            IdFile.Set(path, id, credential.BuildJson(string.Empty));
        }

        /// <summary>这台电脑为该包记过的凭据就是列表里的这一份（同盐同哈希）。</summary>
        public static bool TryMatch(string id, Core.DeleteCredential listed)
        {
            object stored;
            return listed != null && IdFile.Read<Dictionary<string, object>>(WorkshopPaths.ShortcutsPath).TryGetValue(id ?? string.Empty, out stored)
                && stored as string == listed.BuildJson(string.Empty);
        }

        public static void Remove(string path, string id)
        {
            IdFile.Remove(path, id);
        }
    }

    /// <summary>
    /// 我的上传：包 ID 到最后一次上传的版本，给「我的上传」视图与编辑入口用。
    /// </summary>
    public static class WorkshopMineStore
    {
        public static void Set(string path, string id, string version)
        {
            IdFile.Set(path, id, version ?? string.Empty);
        }

        public static void Remove(string path, string id)
        {
            IdFile.Remove(path, id);
        }

        public static bool Contains(string path, string id)
        {
            return !string.IsNullOrEmpty(id) && IdFile.Read<Dictionary<string, object>>(path).ContainsKey(id);
        }
    }

    /// <summary>资料与按包 ID 存的小 JSON 文件；读不出时当空的。</summary>
    internal static class IdFile
    {
        internal static T Read<T>(string path) where T : class, new()
        {
            try
            {
                if (File.Exists(path))
                {
                    return Json.Deserialize<T>(File.ReadAllText(path)) ?? new T();
                }
            }
            catch (Exception)
            {
            }
            return new T();
        }

        internal static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Json.Serialize(value, true));
        }

        internal static void Set(string path, string id, object value)
        {
            Dictionary<string, object> all = Read<Dictionary<string, object>>(path);
            all[id] = value;
            Write(path, all);
        }

        internal static void Remove(string path, string id)
        {
            Dictionary<string, object> all = Read<Dictionary<string, object>>(path);
            if (all.Remove(id ?? string.Empty))
            {
                Write(path, all);
            }
        }
    }
}

namespace Innovation.Workshop.Meta
{
    // 包的附加信息（类型、变体）由 Core.PackMetaStore 处理；这个命名空间只被 using 提到。
}
