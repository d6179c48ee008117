// Stand-in for the Unity engine: textures, image decoding (StbImageSharp) and sprites, since the engine cannot run here.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private readonly bool mipChain;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public bool isLinear { get; }
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.mipChain = mipChain;
            isLinear = linear;
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            m_Width = width;
            m_Height = height;
            pixels = new Color32[width * height];
            isReadable = true;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log2(Math.Max(width, height))) + 1 : 1;
            return true;
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture");
            Array.Copy(colors, pixels, colors.Length);
        }

        // Uploads the pixels; making it non-readable drops the CPU copy as the engine does.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) { pixels = null; isReadable = false; }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPEG into the texture, resizing it; rows are stored bottom-up as the engine does.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            // The texture keeps its format in this stub; Unity switches it to RGB24 for JPG and
            // ARGB32 for PNG.
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
    }
}
