/*
 * Shared helpers for floating UI: sort-order constants, a generated rounded-corner sprite, a CJK
 * TextMeshPro font lookup, and a fallback EventSystem. The sprite and font are built on first
 * request and cached in static fields; the event-system helper checks the scene on every call.
 */
namespace Innovation.UIKit
{
    using System;
    using Innovation.Font;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;

    /// <summary>
    /// BP 悬浮 UI 组件库的全局工具：层级、字体、圆角贴图、事件系统保底
    /// </summary>
    public static class BPUIKit
    {
        /// <summary>
        /// Canvas sort orders. 32767 is the largest sorting order a Unity canvas accepts, and the
        /// layer panel and omni block share 31000.
        /// </summary>
        public const int OrderLayerPanel = 31000;
        public const int OrderOmniBlock = 31000;
        public const int OrderHintPartMenu = 32000;
        public const int OrderWorkshop = 32767;
        public const int OrderBelowWorkshop = 32766;

        private static Sprite s_rounded;
        private static TMP_FontAsset s_font;

        // 程序生成圆角矩形贴图（无描边无渐变，Image.type=Sliced 用）
        public static Sprite RoundedSprite()
        {
            if (s_rounded != null)
            {
                return s_rounded;
            }

            // The texture is 24 pixels square with an 8-pixel corner radius that also serves as
            // the 9-slice border, so only the middle 8 pixels stretch.
            const int size = 24;
            const float border = 8f;
            Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float alpha = 1f;
                    int dx = 0;
                    int dy = 0;
                    // dx and dy measure how deep a pixel lies inside a corner band. Columns 0 to 7
                    // give 8 down to 1, and columns 16 to 23 give 1 up to 8, so the two sides
                    // mirror each other.
                    if (x < 8)
                    {
                        dx = 8 - x;
                    }
                    else if (x >= 16)
                    {
                        dx = x - 15;
                    }
                    if (y < 8)
                    {
                        dy = 8 - y;
                    }
                    else if (y >= 16)
                    {
                        dy = y - 15;
                    }
                    // Only pixels inside both bands, the corners, lose alpha, falling off with
                    // distance to give a one-pixel soft edge. For example, dx=dy=6 gives a
                    // distance of 8.49 and alpha 0.51, while dx=dy=8 gives 11.3 and alpha 0.
                    if (dx > 0 && dy > 0)
                    {
                        float distance = Mathf.Sqrt(dx * dx + dy * dy);
                        alpha = Mathf.Clamp01(border - distance + 1f);
                    }

                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // The border vector sets 8-pixel 9-slice insets on every side, with a centred pivot
            // and 100 pixels per unit.
            s_rounded = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            s_rounded.name = "BPUIKitRounded";
            return s_rounded;
        }

        // 项目 CJK 字体：先走 HintFontProvider，再按 Resources 资源名、
        // TMP_Settings 回退字体查找，拿不到再退设置默认字体
        public static TMP_FontAsset LoadCjkFont()
        {
            // A null result is not cached, so the full lookup runs again on the next call.
            if (s_font != null)
            {
                return s_font;
            }
            s_font = ResolveCjkFont();
            return s_font;
        }

        /// <summary>
        /// Tries the sources in order and returns the first non-null font: HintFontProvider, then
        /// two Resources paths, then the first TMP fallback font whose name contains "CJK", then
        /// the TMP default font. Each step swallows its own exceptions and moves on, so the result
        /// is null only if every source fails.
        /// </summary>
        private static TMP_FontAsset ResolveCjkFont()
        {
            try
            {
                TMP_FontAsset font = HintFontProvider.Load();
                if (font != null)
                {
                    return font;
                }
            }
            catch (Exception)
            {
            }
            string[] resourceNames = new string[] { "MonoBehaviour/CJK UI SourceHanSans SDF", "CJK UI SourceHanSans SDF" };
            for (int i = 0; i < resourceNames.Length; i++)
            {
                try
                {
                    TMP_FontAsset loaded = Resources.Load<TMP_FontAsset>(resourceNames[i]);
                    if (loaded != null)
                    {
                        return loaded;
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                if (TMP_Settings.fallbackFontAssets != null)
                {
                    for (int i = 0; i < TMP_Settings.fallbackFontAssets.Count; i++)
                    {
                        TMP_FontAsset candidate = TMP_Settings.fallbackFontAssets[i];
                        if (candidate != null && candidate.name.Contains("CJK"))
                        {
                            return candidate;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                return TMP_Settings.defaultFontAsset;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 场景里没有 EventSystem 时建一个保底，返回是否为本次新建
        public static bool EnsureEventSystem()
        {
            // Returns false whenever an event system is already current. Otherwise it creates one
            // with a standalone input module and keeps it across scene loads in play mode only.
            if (EventSystem.current != null)
            {
                return false;
            }
            GameObject host = new GameObject("BPUIKitEventSystem");
            host.AddComponent<EventSystem>();
            host.AddComponent<StandaloneInputModule>();
            if (Application.isPlaying)
            {
                Object.DontDestroyOnLoad(host);
            }
            return true;
        }
    }
}
