// Stand-in for UnityEngine's asset types (Texture2D, Sprite, Material): plain data, no pixels.
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8,
        RGB24,
        RGBA32,
        ARGB32
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// This stub ignores format and mipChain, while Unity's texture keeps both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public class Material : Object
    {
    }
}
