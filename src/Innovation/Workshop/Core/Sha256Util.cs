/*
 * Hashes files with SHA-256 and supports checking the result against an expected value. The file
 * hash comes out as lowercase hex. IsHex64 checks the shape of an expected string. Describe builds
 * a shortened mismatch message with both sides lowercased.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// SHA-256 工具：文件哈希（小写十六进制）、格式检查与不一致时的说明。
    /// </summary>
    public static class Sha256Util
    {
        /// <summary>读整个文件算哈希；只用局部对象，可在后台线程调用。</summary>
        public static string ComputeHexFile(string path)
        {
            // FileShare.Read lets other readers keep the file open while it is hashed. A missing
            // file throws when the stream is opened.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits. The 32-byte hash
                    // therefore becomes the 64 characters that IsHex64 expects.
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>64 位十六进制，大小写均可。</summary>
        public static bool IsHex64(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (!Uri.IsHexDigit(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>给玩家看的不一致说明，例如"期望 1a2b3c4d5e6f…，实际 9f8e7d6c5b4a…"。</summary>
        public static string Describe(string expected, string actual)
        {
            return "期望 " + Short(expected) + "，实际 " + Short(actual);
        }

        private static string Short(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return "（空）";
            }
            // Keeps the first 12 characters followed by an ellipsis. Strings of 12 characters or
            // fewer are shown whole.
            return hash.Length > 12 ? hash.Substring(0, 12).ToLowerInvariant() + "…" : hash.ToLowerInvariant();
        }
    }
}
