// Stand-in for Unity's textures, screen capture and image conversion. There is no renderer:
// a texture holds its pixels; screen capture, Graphics.Blit and ReadPixels give a blank image of
// the asked size. ImageConversion hands on to StbImageSharp (decode) and StbImageWriteSharp (PNG).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored, and pixels are always stored as Color, unlike
        /// Unity, which uses them for storage and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            m_Pixels = new Color[this.width * this.height];
        }

        public Color[] GetPixels() => (Color[])m_Pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = m_Pixels[(y + j) * width + x + i];
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>No renderer: the pixels read from the active render target are blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    if (destX + i < width && destY + j < height) m_Pixels[(destY + j) * width + destX + i] = new Color(0f, 0f, 0f, 1f);
        }

        public void SetPixels32(Color32[] colors)
        {
            var converted = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++) converted[i] = colors[i];
            SetPixels(converted);
        }

        /// <summary>
        /// This does nothing here, because the pixel array is the only copy, unlike Unity, where
        /// Apply uploads to the GPU and makeNoLongerReadable frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores the format, unlike Unity, which reuses pooled
        /// temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>No renderer: nothing is drawn into the target.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ScreenCapture
    {
        /// <summary>A blank image of the screen's size.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, resizing it; false when the bytes are neither.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(image.Width, image.Height);
            var pixels = new Color[image.Width * image.Height];
            // Unity's rows go bottom-up, the decoder's top-down.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int p = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color(image.Data[p] / 255f, image.Data[p + 1] / 255f, image.Data[p + 2] / 255f, image.Data[p + 3] / 255f);
                }
            tex.SetPixels(pixels);
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            Color[] pixels = tex.GetPixels();
            var data = new byte[pixels.Length * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = pixels[(tex.height - 1 - y) * tex.width + x];
                    int p = (y * tex.width + x) * 4;
                    data[p] = ToByte(c.r); data[p + 1] = ToByte(c.g); data[p + 2] = ToByte(c.b); data[p + 3] = ToByte(c.a);
                }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        private static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }
}
