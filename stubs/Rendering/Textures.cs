// Stand-in for Unity's textures (pixel buffers, no GPU side) and sprites.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep a CPU colour array sized width by height, indexed row by row from y = 0.
    /// Sprite keeps its rect, pivot and pixels per unit and derives its local bounds from them.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;

        Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height;
            m_Pixels = new Color[width * height];
        }

        /// <summary>
        /// Coordinates outside the texture are dropped here, while Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        // Pixels are the texture here; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps = true) { }

        protected internal override void OnAfterClone() => m_Pixels = (Color[])m_Pixels.Clone();
    }

    public class RenderTexture : Texture
    {
        RenderTexture() { }
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }
        public bool isPowerOfTwo { get; set; }
        public bool Create() => true;
    }

    public struct SecondarySpriteTexture
    {
        public string name;
        public Texture2D texture;
    }

    public sealed class Sprite : Object
    {
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;
        SecondarySpriteTexture[] m_Secondary = new SecondarySpriteTexture[0];

        Sprite() { }

        // The pivot is normalised (0..1) over the rect, as in Unity; secondary textures are optional.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, SecondarySpriteTexture[] secondaryTextures = null)
            => new Sprite
            {
                m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit,
                m_Secondary = secondaryTextures == null ? new SecondarySpriteTexture[0] : (SecondarySpriteTexture[])secondaryTextures.Clone(),
            };

        public Bounds bounds
        {
            get
            {
                float w = m_Rect.width / m_PixelsPerUnit, h = m_Rect.height / m_PixelsPerUnit;
                return new Bounds(new Vector3((0.5f - m_Pivot.x) * w, (0.5f - m_Pivot.y) * h, 0f), new Vector3(w, h, 0f));
            }
        }

        public int GetSecondaryTextureCount() => m_Secondary.Length;
        public int GetSecondaryTextures(SecondarySpriteTexture[] secondaryTexture)
        {
            int n = Math.Min(secondaryTexture.Length, m_Secondary.Length);
            Array.Copy(m_Secondary, secondaryTexture, n);
            return n;
        }
    }
}
