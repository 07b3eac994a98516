using System;
using System.Security.Cryptography;
using System.Text;

namespace ALRALOR.Tools.SkyBake
{
    /// <summary>
    /// Import descriptors of the prepared sky files. The importer settings travel with the
    /// pipeline instead of being set by hand after every build, and the GUIDs are derived from
    /// the region and sector, so a rebuild keeps every reference to the files.
    /// </summary>
    public static class SkyUnityImport
    {
        // Importer settings of the cubemap texture; TextureMeta fills in the GUID and normalizes
        // newlines to LF.
        const string Template =
"""
fileFormatVersion: 2
guid: {GUID}
TextureImporter:
  internalIDToNameTable: []
  externalObjects: {}
  serializedVersion: 11
  mipmaps:
    mipMapMode: 0
    enableMipMap: 1
    sRGBTexture: 1
    linearTexture: 0
    fadeOut: 0
    borderMipMap: 0
    mipMapsPreserveCoverage: 0
    alphaTestReferenceValue: 0.5
    mipMapFadeDistanceStart: 1
    mipMapFadeDistanceEnd: 3
  bumpmap:
    convertToNormalMap: 0
    externalNormalMap: 0
    heightScale: 0.25
    normalMapFilter: 0
  isReadable: 0
  streamingMipmaps: 0
  streamingMipmapsPriority: 0
  vTOnly: 0
  grayScaleToAlpha: 0
  generateCubemap: 6
  cubemapConvolution: 0
  seamlessCubemap: 0
  textureFormat: 1
  maxTextureSize: 2048
  textureSettings:
    serializedVersion: 2
    filterMode: 2
    aniso: 1
    mipBias: 0
    wrapU: 1
    wrapV: 1
    wrapW: 1
  nPOTScale: 1
  lightmap: 0
  compressionQuality: 50
  spriteMode: 0
  spriteExtrude: 1
  spriteMeshType: 1
  alignment: 0
  spritePivot: {x: 0.5, y: 0.5}
  spritePixelsToUnits: 100
  spriteBorder: {x: 0, y: 0, z: 0, w: 0}
  spriteGenerateFallbackPhysicsShape: 1
  alphaUsage: 0
  alphaIsTransparency: 0
  spriteTessellationDetail: -1
  textureType: 0
  textureShape: 2
  singleChannelComponent: 0
  flipbookRows: 1
  flipbookColumns: 1
  maxTextureSizeSet: 0
  compressionQualitySet: 0
  textureFormatSet: 0
  ignorePngGamma: 0
  applyGammaDecoding: 0
  platformSettings:
  - serializedVersion: 3
    buildTarget: DefaultTexturePlatform
    maxTextureSize: 2048
    resizeAlgorithm: 0
    textureFormat: -1
    textureCompression: 2
    compressionQuality: 50
    crunchedCompression: 0
    allowsAlphaSplitting: 0
    overridden: 0
    androidETC2FallbackOverride: 0
    forceMaximumCompressionQuality_BC6H_BC7: 0
  - serializedVersion: 3
    buildTarget: Standalone
    maxTextureSize: 2048
    resizeAlgorithm: 0
    textureFormat: -1
    textureCompression: 2
    compressionQuality: 50
    crunchedCompression: 0
    allowsAlphaSplitting: 0
    overridden: 0
    androidETC2FallbackOverride: 0
    forceMaximumCompressionQuality_BC6H_BC7: 0
  spriteSheet:
    serializedVersion: 2
    sprites: []
    outline: []
    physicsShape: []
    bones: []
    spriteID:
    internalID: 0
    vertices: []
    indices:
    edges: []
    weights: []
    secondaryTextures: []
  spritePackingTag:
  pSDRemoveMatte: 0
  pSDShowRemoveMatteOption: 0
  userData:
  assetBundleName:
  assetBundleVariant:

""";

        /// <summary>GUID of the prepared cubemap: first 16 bytes of SHA-256 over the text.</summary>
        public static string GuidFor(string regionId, string sectorKey)
        {
            // The salt keeps these GUIDs apart from the object and speed-file GUIDs for the same
            // region and sector.
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(
                "u2.sky.generated-cubemap|" + regionId + "|" + sectorKey));
            // 16 bytes give 32 lowercase hex characters, the length TextureMeta and the other meta
            // writers require.
            return Convert.ToHexString(h, 0, 16).ToLowerInvariant();
        }

        /// <summary>The full text of the file that accompanies the prepared cubemap.</summary>
        public static string TextureMeta(string guid)
        {
            // Only the length is checked; the characters are not checked to be hex.
            if (guid == null || guid.Length != 32)
                throw new ArgumentException("32-hex GUID expected.", nameof(guid));
            // Newlines are LF regardless of the build host, so the file is stable.
            return Template.Replace("{GUID}", guid, StringComparison.Ordinal)
                           .Replace("\r\n", "\n", StringComparison.Ordinal);
        }

        /// <summary>
        /// GUID of a region-owned Unity object file: the same recipe with a separate salt.
        /// </summary>
        public static string GuidForObjectFile(string regionId, string sectorKey, string fileName)
        {
            // The file name is part of the hash, so each file of a sector gets its own GUID.
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(
                $"u2.sky.generated-object|{regionId}|{sectorKey}|{fileName}"));
            return Convert.ToHexString(h, 0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Importer settings of a <c>.json</c> TextAsset.
        /// </summary>
        public static string TextAssetMeta(string guid)
        {
            if (guid == null || guid.Length != 32)
                throw new ArgumentException("32-hex GUID expected.", nameof(guid));
            // Built with LF newlines directly, like TextureMeta, so the text does not depend on
            // the build host.
            return "fileFormatVersion: 2\nguid: " + guid + "\nTextScriptImporter:\n" +
                   "  externalObjects: {}\n  userData: \n  assetBundleName: \n  assetBundleVariant: \n";
        }

        /// <summary>GUID of a speed-field import artifact — the same recipe with a separate salt.</summary>
        public static string GuidForSpeedFile(string regionId, string sectorKey, string fileName)
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(
                $"u2.sky.generated-speed|{regionId}|{sectorKey}|{fileName}"));
            return Convert.ToHexString(h, 0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Import settings of a speed plane: linear (not sRGB), with Standalone and WebGL
        /// overridden to the shipped format.
        /// </summary>
        public static string SpeedPlaneMeta(string guid, string unityFormat)
        {
            if (guid == null || guid.Length != 32)
                throw new ArgumentException("32-hex GUID expected.", nameof(guid));
            int format = UnityTextureFormat(unityFormat);
            string meta = TextureMeta(guid)
                .Replace("    sRGBTexture: 1\n", "    sRGBTexture: 0\n", StringComparison.Ordinal);
            string block = PlatformBlock("Standalone", format);
            // The Standalone entry up to the sprite sheet is replaced by the two platform blocks.
            const string spriteSheet = "  spriteSheet:\n";
            const string standaloneEntry = "  - serializedVersion: 3\n    buildTarget: Standalone\n";
            // The Standalone entry sits directly before spriteSheet in the template, so the slice
            // from p to s removes exactly that entry.
            int s = meta.IndexOf(spriteSheet, StringComparison.Ordinal);
            int p = meta.IndexOf(standaloneEntry, StringComparison.Ordinal);
            // Both anchors are matched as exact text; reformatting the template makes this throw
            // instead of writing a broken file.
            if (s < 0 || p < 0) throw new InvalidOperationException("texture meta template changed");
            // The default platform entry stays with overridden 0; Standalone and WebGL are
            // inserted with overridden 1 and the given format.
            return meta[..p] + block + PlatformBlock("WebGL", format) + meta[s..];
        }

        /// <summary>Unity texture format values: BC6H is 24, RGBAHalf is 17.</summary>
        public static int UnityTextureFormat(string format) => format switch
        {
            "BC6H" => 24,
            "RGBAHalf" => 17,
            _ => throw new ArgumentException($"Unknown speed plane format '{format}'.", nameof(format)),
        };

        /// <summary>
        /// The same fields as the template's platform entries, with textureFormat set and
        /// overridden set to 1.
        /// </summary>
        static string PlatformBlock(string target, int format) =>
            "  - serializedVersion: 3\n    buildTarget: " + target + "\n" +
            "    maxTextureSize: 2048\n    resizeAlgorithm: 0\n" +
            $"    textureFormat: {format}\n" +
            "    textureCompression: 2\n    compressionQuality: 50\n    crunchedCompression: 0\n" +
            "    allowsAlphaSplitting: 0\n    overridden: 1\n" +
            "    androidETC2FallbackOverride: 0\n    forceMaximumCompressionQuality_BC6H_BC7: 0\n";
    }
}
