/*
 * Stores OmniBlock settings and script code. For anchored blocks these are @py keys in the part's
 * PartPhysicsOverride member dictionary. Code is kept inline as unpadded base64url when the
 * encoded text fits InlineCodeLimit; otherwise it goes to a .py sidecar file in the OmniBlocks
 * directory, referenced by id. Blocks with no anchor are saved together in blocks.json. Values are
 * sanitized so they cannot break the ';'-separated key=value member format, and loaders clamp enum
 * and count fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innovation.OmniBlock
{
    public static class OmniBlockStore
    {
        /// <summary>
        /// The presence of KeyId marks a part as a command block. KeyOff means disabled whenever it
        /// is present, whatever its value.
        /// </summary>
        public const string KeyId = "@pyId";
        public const string KeyCode64 = "@pyCode";
        public const string KeyRef = "@pyRef";
        public const string KeyTrig = "@pyTrig";
        public const string KeyEveryN = "@pyN";
        public const string KeyPerm = "@pyPerm";
        public const string KeyName = "@pyName";
        public const string KeyOff = "@pyOff";
        /// <summary>
        /// The limit is on the encoded length: 2700 UTF-8 bytes encode to exactly 3600 characters.
        /// </summary>
        public const int InlineCodeLimit = 3600;
        [Serializable]
        public class StandaloneBlockData
        {
            public string Id; public string Name; public string Code;
            public int Trigger; public int EveryN; public int Permission; public bool Enabled;
        }
        [Serializable]
        public class StandaloneFile
        {
            public List<StandaloneBlockData> Blocks = new List<StandaloneBlockData>();
        }
        /// <summary>
        /// Base64url with padding stripped. Example: "a" encodes to "YQ==", which is stored as
        /// "YQ".
        /// </summary>
        public static string EncodeBase64Url(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        public static string DecodeBase64Url(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return string.Empty;
            string s = encoded.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length mod 4, e.g. "YQ" (length 2) becomes "YQ==". A
            // remainder of 1 is invalid base64 and ends up as an empty string.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
            catch (Exception) { return string.Empty; }
        }
        public static string SidecarDir()
        {
            string dir = System.IO.Path.Combine(INUnity.DataPath, "OmniBlocks");
            // Directory creation is attempted on every call, and failures are ignored.
            try { System.IO.Directory.CreateDirectory(dir); } catch (Exception) { }
            return dir;
        }
        /// <summary>
        /// Keeps letters, digits, '-' and '_', up to 32 characters, and falls back to "block" when
        /// nothing is left.
        /// </summary>
        private static string SafeFileName(string id)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < (id ?? string.Empty).Length && sb.Length < 32; i++)
            {
                char c = id[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString() : "block";
        }
        public static string SidecarPath(string id)
        {
            return System.IO.Path.Combine(SidecarDir(), SafeFileName(id) + ".py");
        }
        public static void WriteSidecar(string id, string code)
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            try { System.IO.File.WriteAllText(SidecarPath(id), code ?? string.Empty, new System.Text.UTF8Encoding(false)); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[OmniBlock] 侧车脚本写入失败: " + e.Message); }
        }
        public static string ReadSidecar(string id)
        {
            try
            {
                string path = SidecarPath(id);
                // A missing file gives an empty string, the same as a read error.
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }
        /// <summary>
        /// Splits on ';' and takes the text before the first '=' as the key. Entries with no '=' or
        /// an empty key are skipped, and later duplicates win. Example: "a=1;b=x=y" gives a → "1"
        /// and b → "x=y".
        /// </summary>
        public static Dictionary<string, string> ParseMembersString(string members)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(members)) return map;
            string[] entries = members.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                if (entry.Length == 0) continue;
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                map[entry.Substring(0, eq)] = entry.Substring(eq + 1);
            }
            return map;
        }
        public static OmniBlock ReadFromPart(BasePart part)
        {
            if (part == null || part.Equals(null)) return null;
            PartPhysicsOverride ov = PartPhysicsOverride.Find(part);
            // With no override the dictionary is empty, so the KeyId check below returns null.
            Dictionary<string, string> m = ov != null ? ov.MemberOverrides
                : new Dictionary<string, string>(StringComparer.Ordinal);
            if (m == null || !m.ContainsKey(KeyId)) return null;
            OmniBlock b = new OmniBlock();
            b.Id = m[KeyId];
            string name;
            b.Name = m.TryGetValue(KeyName, out name) ? name : "命令方块";
            // The anchor comes from the part's current position, not from stored values.
            b.HasAnchor = true;
            b.AnchorX = part.CoordX; b.AnchorY = part.CoordY;
            b.AnchorLayer = part.LayerIndex; b.AnchorPart = part;
            // ClampInt returns the fallback when the key is missing or not an integer, and
            // otherwise clamps to [0, max]. Trigger defaults to 0, EveryN to 5 (raised to at least
            // 1) and Permission to 1.
            b.Trigger = (OmniTrigger)ClampInt(m, KeyTrig, 0, 5);
            b.EveryN = Math.Max(1, ClampInt(m, KeyEveryN, 5, 100000));
            b.Permission = (OmniPermission)ClampInt(m, KeyPerm, 1, 2);
            b.Enabled = !m.ContainsKey(KeyOff);
            b.Code = LoadCode(m, b.Id);
            return b;
        }
        /// <summary>
        /// Precedence: inline base64 code, then the sidecar named by KeyRef, then a sidecar named
        /// after the block id.
        /// </summary>
        private static string LoadCode(Dictionary<string, string> members, string fallbackId)
        {
            string enc;
            if (members.TryGetValue(KeyCode64, out enc) && enc.Length > 0) return DecodeBase64Url(enc);
            string refId;
            if (members.TryGetValue(KeyRef, out refId) && refId.Length > 0) return ReadSidecar(refId);
            return ReadSidecar(fallbackId);
        }
        private static int ClampInt(Dictionary<string, string> members, string key, int fallback, int max)
        {
            string raw;
            int v;
            if (members.TryGetValue(key, out raw) && int.TryParse(raw, out v))
                return Math.Max(0, Math.Min(v, max));
            return fallback;
        }
        public static bool WriteToPart(OmniBlock block, BasePart part)
        {
            if (block == null || part == null || part.Equals(null)) return false;
            PartPhysicsOverride ov = PartPhysicsOverride.Find(part);
            // When the part has no override, one is created with the id entry as its initial
            // member string.
            if (ov == null)
                ov = PartPhysicsOverride.Bind(part, -1f, -1, -1, -1f, -1f, -1f,
                    KeyId + "=" + SanitizeValue(block.Id));
            if (ov == null) return false;
            Dictionary<string, string> m = ov.MemberOverrides;
            string[] ours = { KeyId, KeyCode64, KeyRef, KeyTrig, KeyEveryN, KeyPerm, KeyName, KeyOff };
            // Every key owned here is removed first, so stale entries such as KeyOff from a
            // disabled block or KeyCode64 after switching to a sidecar do not survive. Other keys
            // are left alone.
            for (int i = 0; i < ours.Length; i++) m.Remove(ours[i]);
            string code = block.Code ?? string.Empty;
            string enc = EncodeBase64Url(code);
            m[KeyId] = SanitizeValue(block.Id);
            m[KeyName] = SanitizeValue(block.Name);
            m[KeyTrig] = ((int)block.Trigger).ToString();
            m[KeyEveryN] = Math.Max(1, block.EveryN).ToString();
            m[KeyPerm] = ((int)block.Permission).ToString();
            if (!block.Enabled) m[KeyOff] = "1";
            // Example: 1000 characters of ASCII code encode to 1334 characters and are stored
            // inline, while longer code goes to a sidecar file.
            if (enc.Length <= InlineCodeLimit) m[KeyCode64] = enc;
            else { string refId = SanitizeValue(block.Id); WriteSidecar(refId, code); m[KeyRef] = refId; }
            block.HasAnchor = true;
            block.AnchorX = part.CoordX; block.AnchorY = part.CoordY;
            block.AnchorLayer = part.LayerIndex; block.AnchorPart = part;
            return true;
        }
        /// <summary>
        /// Removes only the keys owned here; the override and any other members stay on the part.
        /// </summary>
        public static void ClearPart(BasePart part)
        {
            PartPhysicsOverride ov = PartPhysicsOverride.Find(part);
            if (ov == null) return;
            Dictionary<string, string> m = ov.MemberOverrides;
            string[] ours = { KeyId, KeyCode64, KeyRef, KeyTrig, KeyEveryN, KeyPerm, KeyName, KeyOff };
            for (int i = 0; i < ours.Length; i++) m.Remove(ours[i]);
        }
        /// <summary>
        /// Caps the value at 48 characters. The separators ';', ',', tab and newlines become '_',
        /// and '=' becomes '-'. Example: "a=b;c" becomes "a-b_c".
        /// </summary>
        private static string SanitizeValue(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            const int cap = 48;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Min(text.Length, cap));
            for (int i = 0; i < text.Length && sb.Length < cap; i++)
            {
                char c = text[i];
                if (c == ';' || c == ',' || c == '\t' || c == '\n' || c == '\r') sb.Append('_');
                else if (c == '=') sb.Append('-');
                else sb.Append(c);
            }
            return sb.ToString();
        }
        private static string StandalonePath() { return System.IO.Path.Combine(SidecarDir(), "blocks.json"); }
        /// <summary>
        /// A missing file gives an empty list, and entries with no id are skipped. Trigger is
        /// clamped to 0..5, Permission to 0..2 and EveryN to at least 1. An exception is logged and
        /// returns whatever blocks were read before it.
        /// </summary>
        public static List<OmniBlock> LoadStandalone()
        {
            List<OmniBlock> list = new List<OmniBlock>();
            try
            {
                string path = StandalonePath();
                if (!System.IO.File.Exists(path)) return list;
                StandaloneFile file = Json.Deserialize<StandaloneFile>(System.IO.File.ReadAllText(path));
                if (file == null || file.Blocks == null) return list;
                for (int i = 0; i < file.Blocks.Count; i++)
                {
                    StandaloneBlockData d = file.Blocks[i];
                    if (d == null || string.IsNullOrEmpty(d.Id)) continue;
                    OmniBlock b = new OmniBlock();
                    b.Id = d.Id;
                    b.Name = string.IsNullOrEmpty(d.Name) ? "命令方块" : d.Name;
                    b.Code = d.Code ?? string.Empty;
                    b.Trigger = (OmniTrigger)Math.Max(0, Math.Min(d.Trigger, 5));
                    b.EveryN = Math.Max(1, d.EveryN);
                    b.Permission = (OmniPermission)Math.Max(0, Math.Min(d.Permission, 2));
                    b.Enabled = d.Enabled;
                    list.Add(b);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[OmniBlock] 独立方块读取失败: " + e.Message); }
            return list;
        }
        /// <summary>
        /// Writes only blocks without an anchor and rewrites the whole file, so anchored or null
        /// entries are left out. A null list or a write error is caught and logged.
        /// </summary>
        public static void SaveStandalone(List<OmniBlock> blocks)
        {
            try
            {
                StandaloneFile file = new StandaloneFile();
                for (int i = 0; i < blocks.Count; i++)
                {
                    OmniBlock b = blocks[i];
                    if (b == null || b.HasAnchor) continue;
                    StandaloneBlockData d = new StandaloneBlockData();
                    d.Id = b.Id; d.Name = b.Name; d.Code = b.Code ?? string.Empty;
                    d.Trigger = (int)b.Trigger; d.EveryN = b.EveryN;
                    d.Permission = (int)b.Permission; d.Enabled = b.Enabled;
                    file.Blocks.Add(d);
                }
                System.IO.File.WriteAllText(StandalonePath(), Json.Serialize<StandaloneFile>(file, true), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[OmniBlock] 独立方块保存失败: " + e.Message); }
        }
    }
}
