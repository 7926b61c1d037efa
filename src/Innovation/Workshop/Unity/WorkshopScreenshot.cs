using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Innovation.Workshop.Core;
using UnityEngine;

namespace Innovation.Workshop.Unity
{
    /// <summary>
    /// 截图封面与头像：截一帧或读盘一张图 → 等比缩放（头像居中裁方）→ PNG，
    /// 需要时写到 <see cref="WorkshopPaths.TempDirectory"/>。
    /// 缩放走 RenderTexture + Blit。
    /// </summary>
    public static class WorkshopScreenshot
    {
        /// <summary>长边上限。</summary>
        public const int MaxEdge = 1280;

        /// <summary>头像边长（居中裁方）。</summary>
        public const int AvatarEdge = 512;

        /// <summary>
        /// 取一帧 → 缩到限边 → PNG 字节（截不到返回 null，协程正常结束）。
        /// </summary>
        public static IEnumerator CapturePng(Action<byte[]> done)
        {
            yield return new WaitForEndOfFrame();

            Texture2D grabbed = null;
            try
            {
                grabbed = ScreenCapture.CaptureScreenshotAsTexture();
            }
            catch (Exception ex)
            {
#if MP7_DEV
                Debug.LogWarning("[工坊] 截图失败: " + ex.Message);
#else
                Debug.LogWarning("[工坊] 截图失败: " + ex.Message);
#endif
            }

            if (grabbed == null)
            {
                if (done != null)
                {
                    done(null);
                }
                yield break;
            }

            byte[] png = Encode(grabbed, MaxEdge);
            UnityEngine.Object.Destroy(grabbed);
            if (done != null)
            {
                done(png);
            }
        }

        /// <summary>
        /// 原图 → 长边 ≤ maxEdge 的 PNG（不放大；读盘图和截图共用）。
        ///
        /// 缩放走 RenderTexture + Blit 而非 Texture2D.Resize —— 后者只对可读写纹理有效。
        /// </summary>
        public static byte[] Encode(Texture2D source, int maxEdge)
        {
            if (source == null || maxEdge < 8)
            {
                return null;
            }

            int w = source.width;
            int h = source.height;
            float scale = Mathf.Min(1f, (float)maxEdge / Mathf.Max(w, h));
            int outW = Mathf.Max(2, Mathf.RoundToInt(w * scale));
            int outH = Mathf.Max(2, Mathf.RoundToInt(h * scale));

            RenderTexture rt = RenderTexture.GetTemporary(outW, outH, 0, RenderTextureFormat.ARGB32);
            RenderTexture prevActive = RenderTexture.active;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;

                Texture2D output = new Texture2D(outW, outH, TextureFormat.RGB24, false);
                output.ReadPixels(new Rect(0, 0, outW, outH), 0, 0);
                output.Apply(false, false);

                byte[] png = ImageConversion.EncodeToPNG(output);
                UnityEngine.Object.Destroy(output);
                return png;
            }
            catch (Exception ex)
            {
#if MP7_DEV
                Debug.LogWarning("[工坊] 封面编码失败: " + ex.Message);
#else
                Debug.LogWarning("[工坊] 封面编码失败: " + ex.Message);
#endif
                return null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// 头像：正方形。短边缩到 ≤ edge，长边等比，再居中裁方。
        /// 小于 edge 的图不放大。
        /// </summary>
        public static byte[] EncodeSquare(Texture2D source, int edge)
        {
            if (source == null || edge < 8)
            {
                return null;
            }

            int w = source.width;
            int h = source.height;
            int side = Mathf.Min(w, h);
            int outSide = Mathf.Min(edge, side);
            float scale = (float)outSide / side;
            int scaledW = Mathf.Max(2, Mathf.RoundToInt(w * scale));
            int scaledH = Mathf.Max(2, Mathf.RoundToInt(h * scale));

            RenderTexture rt = RenderTexture.GetTemporary(scaledW, scaledH, 0, RenderTextureFormat.ARGB32);
            RenderTexture prevActive = RenderTexture.active;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;

                Texture2D full = new Texture2D(scaledW, scaledH, TextureFormat.RGB24, false);
                full.ReadPixels(new Rect(0, 0, scaledW, scaledH), 0, 0);
                full.Apply(false, false);

                int offX = (scaledW - outSide) / 2;
                int offY = (scaledH - outSide) / 2;
                Color[] pixels = full.GetPixels(offX, offY, outSide, outSide);
                Texture2D output = new Texture2D(outSide, outSide, TextureFormat.RGB24, false);
                output.SetPixels(pixels);
                output.Apply(false, false);

                byte[] png = ImageConversion.EncodeToPNG(output);
                UnityEngine.Object.Destroy(full);
                UnityEngine.Object.Destroy(output);
                return png;
            }
            catch (Exception ex)
            {
#if MP7_DEV
                Debug.LogWarning("[工坊] 头像裁方编码失败: " + ex.Message);
#else
                Debug.LogWarning("[工坊] 头像裁方编码失败: " + ex.Message);
#endif
                return null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        public static byte[] FromFile(string path, int maxEdge)
        {
            return FromFile(path, maxEdge, false);
        }

        /// <summary>
        /// 读盘一张图 → 封面 PNG（长边不超 maxEdge，不放大）。
        /// cropSquare 用于头像（居中裁方）。读失败 / 非 PNG-JPG 返回 null，调用方按"没图"处理。
        ///
        /// 支持 PNG / JPG（Unity 的 LoadImage 只吃 PNG/JPG）。
        /// </summary>
        public static byte[] FromFile(string path, int maxEdge, bool cropSquare)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    Debug.LogWarning("[工坊] 不是支持的图片格式（只支持 png / jpg）: " + path);
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                byte[] encoded = cropSquare ? EncodeSquare(tex, maxEdge) : Encode(tex, maxEdge);
                UnityEngine.Object.Destroy(tex);
                return encoded;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[工坊] 读取图片失败 " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 读盘图 → 编码 PNG → 写临时文件。
        /// cropSquare 为头像居中裁方。返回临时文件路径；失败返回 null。
        /// </summary>
        public static string PrepareFromFile(string sourcePath, int maxEdge, string fileName, bool cropSquare = false)
        {
            byte[] png = FromFile(sourcePath, maxEdge, cropSquare);
            if (png == null)
            {
                return null;
            }
            return SavePngToTemp(png, fileName);
        }

        /// <summary>把 PNG 字节写成临时文件，返回路径；失败返回 null。</summary>
        public static string SavePngToTemp(byte[] png, string fileName)
        {
            if (png == null || png.Length == 0 || string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            try
            {
                string tmp = WorkshopPaths.TempDirectory;
                if (string.IsNullOrEmpty(tmp))
                {
                    return null;
                }
                Directory.CreateDirectory(tmp);
                string full = Path.Combine(tmp, fileName);
                File.WriteAllBytes(full, png);
                return full;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[工坊] 临时图片写盘失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// PNG/JPG 字节 → Texture2D（不缩放）。调用方负责 Destroy；失败返回 null。
        /// </summary>
        public static Texture2D ToTexture(byte[] png)
        {
            if (png == null || png.Length == 0)
            {
                return null;
            }

            try
            {
                Texture2D tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, png))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                return tex;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>对文件算 SHA256；路径为空或失败时返回空串。</summary>
        public static string Sha256OfFile(string path)
        {
            try
            {
                return string.IsNullOrEmpty(path) ? string.Empty : Sha256Util.ComputeHexFile(path);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>临时文件名：前缀 + 十六进制时间戳 + .png。</summary>
        public static string TempFileName(string prefix)
        {
            return prefix + "-" + DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture) + ".png";
        }

        /// <summary>
        /// 清理临时目录下超过 1 天的 *.png，只碰 <see cref="WorkshopPaths.TempDirectory"/>。
        /// </summary>
        public static void CleanOldTempFiles()
        {
            try
            {
                string tmp = WorkshopPaths.TempDirectory;
                if (string.IsNullOrEmpty(tmp) || !Directory.Exists(tmp))
                {
                    return;
                }

                string[] files = Directory.GetFiles(tmp, "*.png");
                DateTime cutoff = DateTime.UtcNow.AddDays(-1);
                for (int i = 0; i < files.Length; i++)
                {
                    if (File.GetLastWriteTimeUtc(files[i]) < cutoff)
                    {
                        File.Delete(files[i]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
