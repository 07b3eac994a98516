using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// The brararo tables: one float32 RGBA texture of 256x217 texels, decoded
    /// from raw bytes and shared by every variant.
    /// </summary>
    public static class BraraRoTables
    {
        public const int Width = 256;
        public const int Height = 217;

        /// <summary>Width * Height * 4 channels * 4 bytes.</summary>
        public const int ByteCount = 888832;

        /// <summary>
        /// Process-wide cache; once loaded, only the same TextAsset may be passed again.
        /// </summary>
        static Texture2D shared;
        static TextAsset sharedSource;

        /// <summary>
        /// The one linear float texture decoded from the tables bytes - the single texture
        /// every variant samples.
        /// </summary>
        public static Texture2D Get(TextAsset tables)
        {
            if (tables == null)
                throw new ArgumentNullException("tables");
            if (shared != null)
            {
                // A different source asset throws rather than silently returning tables decoded
                // from other bytes.
                if (!ReferenceEquals(sharedSource, tables))
                    throw new InvalidOperationException(
                        "Brararo tables are already loaded from '" + sharedSource.name +
                        "', not '" + tables.name + "'.");
                return shared;
            }
            shared = Create(tables.bytes);
            shared.name = "BraraRoTables";
            sharedSource = tables;
            return shared;
        }

        /// <summary>
        /// The decode seam: float32 RGBA bytes -> an uncompressed, linear, point-filtered,
        /// clamped texture. Pure - one Texture2D from the bytes, no singleton state.
        /// </summary>
        public static Texture2D Create(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            // The exact size is required because LoadRawTextureData needs the whole float RGBA
            // layout.
            if (bytes.Length != ByteCount)
                throw new ArgumentException(
                    string.Format("Brararo tables must be {0} bytes ({1}x{2} RGBA float32), got {3}.",
                        ByteCount, Width, Height, bytes.Length), "bytes");
            // Linear float RGBA, no mipmaps.
            var texture = new Texture2D(Width, Height, TextureFormat.RGBAFloat, false, linear: true);
            // Point filtering and clamping keep table lookups exact with no blending between
            // entries.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 0;
            texture.hideFlags = HideFlags.DontSave;
            texture.LoadRawTextureData(bytes);
            // The CPU copy is dropped after upload, so the texture cannot be read back.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>Destroys the remembered tables texture and forgets its source.</summary>
        internal static void ReleaseForTests()
        {
            // Also lets a different tables asset load afterwards.
            if (shared != null)
                UnityEngine.Object.DestroyImmediate(shared);
            shared = null;
            sharedSource = null;
        }
    }
}
