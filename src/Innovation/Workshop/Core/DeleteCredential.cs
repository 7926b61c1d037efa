/*
 * Holds the credential that guards removing a workshop package: a PBKDF2-SHA256 hash of the
 * trimmed password, plus its salt and iteration count. Create validates a password and derives a
 * new credential, TryFromJson and FromPackJson read stored ones, and BuildJson writes one back.
 * Verify re-derives from the typed password with the stored salt and iterations, then compares.
 * Credentials read from malformed data fail IsUsable, so Verify rejects every password for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Innovation.Workshop.Core
{
    /// <summary>
    /// 下架凭据：发布时由下架密码派生（PBKDF2-SHA256 + 随机 salt），只存派生值，不存明文。
    /// JSON 形态：{"algorithm":"pbkdf2-sha256","iterations":N,"salt":"base64","hash":"base64"}。
    /// </summary>
    public sealed class DeleteCredential
    {
        public const string Algorithm = "pbkdf2-sha256";
        public const int DefaultIterations = 100000;
        public const int MinPasswordLength = 6;
        /// <summary>
        /// Create draws 16 salt bytes, while IsUsable accepts stored salts of 8 bytes or more and
        /// requires a hash of exactly 32 bytes.
        /// </summary>
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        public string AlgorithmName { get; private set; }
        public int Iterations { get; private set; }
        public byte[] Salt { get; private set; }
        public byte[] Hash { get; private set; }

        /// <summary>算法认识、参数齐全时才能拿来校验密码。</summary>
        public bool IsUsable
        {
            get
            {
                // Both bounds are inclusive, so 1000 and 10000000 iterations pass, while 500
                // iterations or a 31-byte hash make the credential unusable.
                return string.Equals(AlgorithmName, Algorithm, StringComparison.Ordinal)
                    && Iterations >= 1000 && Iterations <= 10000000
                    && Salt != null && Salt.Length >= 8
                    && Hash != null && Hash.Length == HashBytes;
            }
        }

        /// <summary>由密码新建凭据（新 salt）；密码不合格返回 null。</summary>
        public static DeleteCredential Create(string password)
        {
            if (DescribePasswordProblem(password) != null)
            {
                return null;
            }
            // A fresh random salt for each credential means two packages with the same password
            // store different hashes.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            return new DeleteCredential
            {
                AlgorithmName = Algorithm,
                Iterations = DefaultIterations,
                Salt = salt,
                Hash = Derive(NormalizePassword(password), salt, DefaultIterations)
            };
        }

        /// <summary>首尾空白不计。</summary>
        public static string NormalizePassword(string password)
        {
            // Null counts as empty, so "  abc123 " and "abc123" derive the same hash, while "   "
            // is rejected as missing.
            return (password ?? string.Empty).Trim();
        }

        /// <summary>密码的问题（null = 没问题）：必须填，至少 6 个字符。</summary>
        public static string DescribePasswordProblem(string password)
        {
            string normalized = NormalizePassword(password);
            if (normalized.Length == 0)
            {
                return "请设置下架密码：以后下架或编辑这个包都要用它。";
            }
            // Length is counted after trimming, so " abc12 " has 5 characters and gets the
            // minimum-length message.
            if (normalized.Length < MinPasswordLength)
            {
                return "下架密码至少 " + MinPasswordLength + " 个字符（当前 " + normalized.Length + "）。";
            }
            return null;
        }

        /// <summary>从 delete 对象读凭据；只有读出可用的凭据才返回 true。</summary>
        public static bool TryFromJson(Dictionary<string, object> obj, out DeleteCredential credential)
        {
            credential = obj == null ? null : Read(obj);
            // The out credential is still set when the result is false, so a caller can receive an
            // unusable one; it stays null only for a null obj.
            return credential != null && credential.IsUsable;
        }

        /// <summary>
        /// pack.json 里的下架凭据：没有 delete 字段（或文本读不出）返回 null；
        /// 字段在但认不出时返回一份 IsUsable=false 的凭据，调用方据此拒绝而不是放行。
        /// </summary>
        public static DeleteCredential FromPackJson(string packJson)
        {
            object root;
            Dictionary<string, object> pack = !string.IsNullOrEmpty(packJson) && JsonLite.TryParse(packJson, out root) ? JsonLite.AsObject(root) : null;
            object value;
            // Empty text, unparsable JSON, a non-object root, a missing delete key or a null
            // delete value all mean there is no credential.
            if (pack == null || !JsonLite.TryGet(pack, "delete", out value) || value == null)
            {
                return null;
            }
            Dictionary<string, object> obj = JsonLite.AsObject(value);
            // A delete value that is not an object yields an empty credential, whose IsUsable is
            // false.
            return obj == null ? new DeleteCredential() : Read(obj);
        }

        private static DeleteCredential Read(Dictionary<string, object> obj)
        {
            DeleteCredential credential = new DeleteCredential();
            credential.AlgorithmName = JsonLite.GetString(obj, "algorithm", null);
            credential.Iterations = JsonLite.GetInt(obj, "iterations", 0);
            credential.Salt = FromBase64(JsonLite.GetString(obj, "salt", null));
            credential.Hash = FromBase64(JsonLite.GetString(obj, "hash", null));
            return credential;
        }

        private static byte[] FromBase64(string text)
        {
            try
            {
                // Empty and malformed Base64 both become null, so a bad salt or hash fails
                // IsUsable instead of throwing.
                return string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public string Describe()
        {
            if (!IsUsable)
            {
                return "无法识别的凭据（算法 " + (string.IsNullOrEmpty(AlgorithmName) ? "缺失" : AlgorithmName) + "）";
            }
            return "PBKDF2-SHA256，" + Iterations.ToString(CultureInfo.InvariantCulture) + " 轮";
        }

        /// <summary>输入的密码是否与凭据一致（定时比较）；凭据不可用时一律 false。</summary>
        public bool Verify(string password)
        {
            string normalized = NormalizePassword(password);
            // A blank password never matches, even against a usable credential.
            if (!IsUsable || normalized.Length == 0)
            {
                return false;
            }
            // The stored salt and iteration count are reused, so the same trimmed password
            // re-derives the same 32 bytes.
            return CryptographicOperations.FixedTimeEquals(Derive(normalized, Salt, Iterations), Hash);
        }

        /// <summary>凭据的 JSON 对象文本；indent 是它所在行的缩进，内部各行再缩进两格。</summary>
        public string BuildJson(string indent)
        {
            // With indent "  " the inner lines start with four spaces and the closing brace with
            // two; a null indent counts as empty.
            string inner = (indent ?? string.Empty) + "  ";
            return "{\n"
                + inner + "\"algorithm\": \"" + AlgorithmName + "\",\n"
                + inner + "\"iterations\": " + Iterations.ToString(CultureInfo.InvariantCulture) + ",\n"
                + inner + "\"salt\": \"" + Convert.ToBase64String(Salt ?? new byte[0]) + "\",\n"
                + inner + "\"hash\": \"" + Convert.ToBase64String(Hash ?? new byte[0]) + "\"\n"
                + (indent ?? string.Empty) + "}";
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            // The password is encoded as UTF-8 before derivation, and the output is always
            // HashBytes (32) bytes long.
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        }
    }
}
