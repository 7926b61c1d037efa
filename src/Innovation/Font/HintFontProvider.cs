/*
 * Loads the hint and panel font from Resources on first use and hands out the cached asset after
 * that.
 */
namespace Innovation.Font
{
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// 提示与面板用的中文字体（TextMesh Pro 字体资源），随模组放在 Resources/Fonts 下。
    /// </summary>
    public static class HintFontProvider
    {
        public const string ResourcePath = "Fonts/SourceHanSansCN-Regular SDF";

        private static TMP_FontAsset s_font;

        /// <summary>取字体；资源不在时为 null。</summary>
        public static TMP_FontAsset Load()
        {
            // A failed load leaves the cache null, so each later call tries Resources again.
            if (s_font == null)
            {
                s_font = Resources.Load<TMP_FontAsset>(ResourcePath);
            }
            return s_font;
        }
    }
}
