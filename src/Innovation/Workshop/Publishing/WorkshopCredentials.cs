/*
 * Keeps the upload token and the pull-request switch in a small local JSON file. Load never
 * throws: a missing, empty or unreadable file gives a blank instance. Save writes the JSON by hand
 * through Quote, Clear deletes the file, and DescribeToken shows the token in masked form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Innovation.Workshop.Core;

namespace Innovation.Workshop.Publishing
{
    /// <summary>
    /// 上传凭据（Gitee 令牌）。只存在本机。
    ///
    /// Token 写在**明文** JSON 里，凭据文件本身就是一把钥匙，
    /// 所以用文件名本身提醒用户（<see cref="FileName"/>）。
    /// </summary>
    public sealed class WorkshopCredentials
    {
        /// <summary>文件名本身就是说明书。</summary>
        public const string FileName = "gitee-token-REMEMBER-DO-NOT-SHARE.json";

        /// <summary>Gitee 私人令牌（明文，勿共享、勿入库）。</summary>
        public string Token = string.Empty;

        /// <summary>是否走「开分支 → 推 → 提 Pull Request」流程（true）。false = 只写本地目录，用户自己 PR。</summary>
        public bool UseBranchAndPullRequest;

        /// <summary>是否已经填了令牌。</summary>
        public bool HasToken
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        /// <summary>读取凭据文件。文件不存在或读不出来都返回空白实例（等同「还没填」）。</summary>
        public static WorkshopCredentials Load(string path)
        {
            WorkshopCredentials credentials = new WorkshopCredentials();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return credentials;
            }
            try
            {
                Dictionary<string, object> root = JsonLite.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                if (root == null)
                {
                    return credentials;
                }
                // A missing token key becomes an empty string, never null.
                credentials.Token = JsonLite.GetString(root, "token") ?? string.Empty;
                bool usePullRequest;
                // The switch is on only if "usePullRequest" is present, is a boolean and is true.
                credentials.UseBranchAndPullRequest = JsonLite.TryGetBool(root, "usePullRequest", out usePullRequest) && usePullRequest;
            }
            catch
            {
                // On any failure, values that were partly read are discarded and a fresh blank
                // instance is returned.
                return new WorkshopCredentials();
            }
            return credentials;
        }

        /// <summary>写凭据文件。目录不存在先建。</summary>
        public void Save(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // Save throws on an empty path; I/O errors while writing are passed on to the
                // caller.
                throw new ArgumentException("凭据路径为空", "path");
            }
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            // Load ignores this key; it exists only for a person who opens the file.
            sb.Append("  \"_comment\": \"上传用的 Gitee 令牌。不要分享这个文件，也不要提交进任何仓库。\",\n");
            sb.Append("  \"token\": ")
              .Append(Quote(Token ?? string.Empty))
              .Append(",\n");
            sb.Append("  \"usePullRequest\": ")
              .Append(UseBranchAndPullRequest ? "true" : "false")
              .Append("\n");
            sb.Append("}\n");
            // The file is overwritten and written as UTF-8 without a byte order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>清除本机令牌（用户改主意时）。</summary>
        public static void Clear(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                // A missing file, or one that cannot be deleted, is ignored.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 删不掉也没关系，下次 Save 会覆盖
            }
        }

        /// <summary>展示用：不把令牌原文喂回 UI（避免截图泄露）；只报「已填 / 没填 + 长度」。</summary>
        public string DescribeToken()
        {
            if (!HasToken)
            {
                return "未填";
            }
            string t = Token;
            // Tokens of 8 characters or fewer report only their length. A longer token shows its
            // first two and last two characters, for example "ab…yz" followed by the length in
            // parentheses.
            if (t.Length <= 8)
            {
                return "已填（" + t.Length + " 字符）";
            }
            return "已填 " + t.Substring(0, 2) + "…" + t.Substring(t.Length - 2) + "（" + t.Length + " 字符）";
        }

        /// <summary>最小转义：只处理会破坏 JSON 的字符。</summary>
        private static string Quote(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < 0x20)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
