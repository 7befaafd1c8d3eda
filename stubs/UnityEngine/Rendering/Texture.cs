// Stand-in for Unity's Texture and Texture2D (UnityEngine), written for this plug-in's own use.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private byte[] image;

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            name = "";
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };

        public bool LoadImage(byte[] data)
        {
            image = data;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            bool png = data.Length >= 24 && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R';
            for (int i = 0; png && i < signature.Length; i++) png = data[i] == signature[i];
            if (png)
            {
                width = BigEndian(data, 16);
                height = BigEndian(data, 20);
            }
            return true;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}
