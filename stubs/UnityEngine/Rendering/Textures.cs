// Stand-in for the Unity engine (Texture, Texture2D, Texture2DArray, Texture3D, Cubemap, RenderTexture,
// RenderTextureDescriptor, Sprite): keep sizes, formats and pixel data set on them; nothing is uploaded or drawn.
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        RG16 = 62, R8 = 63,
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, RGB111110Float = 22, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderTextureMemoryless { None = 0 }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum SpriteMeshType { FullRect, Tight }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public class Texture : Object
    {
        internal int m_Width = 1, m_Height = 1;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual GraphicsFormat graphicsFormat { get; protected set; } = GraphicsFormat.R8G8B8A8_UNorm;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// wrapModeU and wrapModeV share one stored value here, so setting either changes both
        /// axes, unlike Unity, which keeps them separate.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount { get; protected set; } = 1;
        public uint updateCount { get; protected set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a texture can be non-readable by its
        /// import settings or by Apply with makeNoLongerReadable.
        /// </summary>
        public bool isReadable => true;
        public Vector2 texelSize => new Vector2(1f / width, 1f / height);
        /// <summary>
        /// Gives IntPtr.Zero here, while Unity returns the texture's native graphics-API resource.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public void IncrementUpdateCount() => updateCount++;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        byte[] m_Raw;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            m_Width = width; m_Height = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        /// <summary>
        /// mipCount only picks a full chain or a single level here, unlike Unity, which creates
        /// exactly mipCount levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }
        /// <summary>
        /// The flags are ignored, so MipChain still gives one mip level, and format reads RGBAFloat
        /// whatever graphics format is passed.
        /// </summary>
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, TextureFormat.RGBAFloat, false, true) => graphicsFormat = format;
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags) : this(width, height, format, flags) { }

        static Texture2D s_White, s_Black, s_Gray;
        public static Texture2D whiteTexture => s_White ??= Filled(Color.white);
        public static Texture2D blackTexture => s_Black ??= Filled(Color.black);
        public static Texture2D grayTexture => s_Gray ??= Filled(Color.gray);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(t.m_Pixels, c); return t; }

        public bool Reinitialize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = new Color[width * height]; return true; }
        /// <summary>
        /// The format and hasMipMap arguments are ignored here, unlike Unity, which changes the
        /// format and mip chain.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height);
        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them by
        /// the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Samples the nearest texel with no interpolation, unlike Unity, which blends neighbouring
        /// texels bilinearly.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// miplevel is ignored here, so every level returns the full-size level-0 pixels.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => m_Raw = ToBytes(data, sourceDataStartIndex);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => m_Raw = ToBytes(data.ToArray(), sourceDataStartIndex);
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            // With no raw data loaded, this returns zeros sized at 16 bytes per texel for any
            // format, not the texture's real contents as Unity does.
            var raw = m_Raw ?? new byte[width * height * 16];
            var arr = new T[raw.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(raw.AsSpan(0, arr.Length * size)).CopyTo(arr);
            return new NativeArray<T>(arr, Allocator.None);
        }
        public NativeArray<T> GetRawTextureData<T>() where T : struct => GetPixelData<T>(0);
        public byte[] GetRawTextureData() => m_Raw ?? Array.Empty<byte>();
        public void LoadRawTextureData(byte[] data) => m_Raw = (byte[])data.Clone();
        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => m_Raw = ToBytes(data.ToArray(), 0);
        /// <summary>
        /// Does nothing here, unlike Unity, which copies size bytes from the pointer into the
        /// texture.
        /// </summary>
        public void LoadRawTextureData(IntPtr data, int size) { }
        static byte[] ToBytes<T>(T[] data, int start) where T : struct
            => System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(start)).ToArray();
        /// <summary>
        /// Does nothing here, while Unity copies pixels from the active render target into the
        /// texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        public void Apply() => updateCount++;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) => updateCount++;
        public void Compress(bool highQuality) { }
        /// <summary>
        /// Returns an empty array, while Unity returns the texture encoded as PNG.
        /// </summary>
        public byte[] EncodeToPNG() => Array.Empty<byte>();
        /// <summary>
        /// Only checks for non-empty input here, with no decoding and no resize, while Unity
        /// decodes PNG or JPG data and returns false on invalid data.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
    }

    public sealed class Texture2DArray : Texture
    {
        public int depth { get; }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear = false)
        { m_Width = width; m_Height = height; this.depth = depth; dimension = TextureDimension.Tex2DArray; }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = format; dimension = TextureDimension.Tex2DArray; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => updateCount++;
        /// <summary>
        /// Drops the data here, unlike Unity, which writes it into the given slice.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct { }
    }

    public sealed class Texture3D : Texture
    {
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        { m_Width = width; m_Height = height; this.depth = depth; dimension = TextureDimension.Tex3D; }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = format; dimension = TextureDimension.Tex3D; }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => updateCount++;
    }

    public sealed class Cubemap : Texture
    {
        public TextureFormat format { get; }
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { m_Width = m_Height = width; format = textureFormat; dimension = TextureDimension.Cube; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, width)) : 1; }
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags) { m_Width = m_Height = width; graphicsFormat = format; dimension = TextureDimension.Cube; }
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags, int mipCount) : this(width, format, flags) => mipmapCount = mipCount;
        /// <summary>
        /// Both cube face setters drop the data here, unlike Unity.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0) { }
        public void SetPixelData<T>(T[] data, int mipLevel, CubemapFace face, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => updateCount++;
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm; depthStencilFormat = GraphicsFormat.None; msaaSamples = 1; volumeDepth = 1;
            dimension = TextureDimension.Tex2D; sRGB = true; useMipMap = false; autoGenerateMips = true; bindMS = false;
            enableRandomWrite = false; mipCount = 1; memoryless = RenderTextureMemoryless.None; useDynamicScale = false;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this(width, height, RenderTextureFormat.Default, depthBufferBits) => graphicsFormat = colorFormat;
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
    }

    public class RenderTexture : Texture
    {
        bool m_Created;
        RenderTextureDescriptor m_Desc;
        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        /// <summary>
        /// readWrite is ignored here, so sRGB stays true even for Linear.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(new RenderTextureDescriptor(width, height, colorFormat, 0) { depthStencilFormat = depthStencilFormat }) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount) : this(width, height, colorFormat, depthStencilFormat) { }

        public RenderTextureDescriptor descriptor
        {
            get => m_Desc;
            set { m_Desc = value; m_Width = value.width; m_Height = value.height; dimension = value.dimension; graphicsFormat = value.graphicsFormat; }
        }
        public override int width { get => m_Desc.width; set { m_Desc.width = value; m_Width = value; } }
        public override int height { get => m_Desc.height; set { m_Desc.height = value; m_Height = value; } }
        public override int mipmapCount => m_Desc.useMipMap ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1;
        public int depth { get => m_Desc.depthBufferBits; set => m_Desc.depthBufferBits = value; }
        public int volumeDepth { get => m_Desc.volumeDepth; set => m_Desc.volumeDepth = value; }
        public int antiAliasing { get => m_Desc.msaaSamples; set => m_Desc.msaaSamples = value; }
        public bool useMipMap { get => m_Desc.useMipMap; set => m_Desc.useMipMap = value; }
        public bool autoGenerateMips { get => m_Desc.autoGenerateMips; set => m_Desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => m_Desc.enableRandomWrite; set => m_Desc.enableRandomWrite = value; }
        public bool bindTextureMS { get => m_Desc.bindMS; set => m_Desc.bindMS = value; }
        public bool sRGB => m_Desc.sRGB;
        public RenderTextureFormat format { get => m_Desc.colorFormat; set => m_Desc.colorFormat = value; }
        public GraphicsFormat depthStencilFormat { get => m_Desc.depthStencilFormat; set => m_Desc.depthStencilFormat = value; }
        public new GraphicsFormat graphicsFormat { get => m_Desc.graphicsFormat; set { m_Desc.graphicsFormat = value; base.graphicsFormat = value; } }
        /// <summary>
        /// Only sets a flag here; no GPU resource is allocated.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public bool IsCreated() => m_Created;
        public void Release() => m_Created = false;
        public void DiscardContents() { }
        public void GenerateMips() { }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Every call builds a new texture here, unlike Unity, which reuses pooled temporaries, and
        /// ReleaseTemporary only clears the created flag.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
            => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred on the origin regardless of pivot, unlike Unity, whose sprite bounds shift with
        /// the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8A8_SRGB = 8, R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8A8_UNorm = 4,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50,
        R32G32B32A32_SFloat = 52, R32G32B32A32_UInt = 92, R32_UInt = 89, B10G11R11_UFloatPack32 = 74,
        B8G8R8A8_UNorm = 58, B8G8R8A8_SRGB = 59, D16_UNorm = 90, D24_UNorm_S8_UInt = 94, D32_SFloat = 93, D32_SFloat_S8_UInt = 95,
    }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64, DontInitializePixels = 4, DontUploadUponCreate = 1024 }
    [Flags] public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 4, Blend = 8, GetPixels = 16, SetPixels = 32, SetPixels32 = 64, ReadPixels = 128, LoadStore = 256, MSAA2x = 512, MSAA4x = 1024, MSAA8x = 2048, StencilSampling = 65536 }
    [Flags] public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Sparse = 4, Render = 16, Blend = 32, GetPixels = 64, SetPixels = 128, SetPixels32 = 256, ReadPixels = 512, LoadStore = 1024, MSAA2x = 2048, MSAA4x = 4096, MSAA8x = 8192, StencilSampling = 65536 }
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("SRGB");
        public static uint GetBlockSize(GraphicsFormat format) => format switch
        {
            GraphicsFormat.R8_UNorm or GraphicsFormat.R8_SRGB => 1, GraphicsFormat.R8G8_UNorm or GraphicsFormat.R16_SFloat => 2,
            GraphicsFormat.R16G16B16A16_SFloat or GraphicsFormat.R32G32_SFloat => 8, GraphicsFormat.R32G32B32A32_SFloat or GraphicsFormat.R32G32B32A32_UInt => 16,
            _ => 4,
        };
    }
}
