using System;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// The textures of one ready WebGL sky cell as the sky view samples them: the background
    /// cube, the star attenuation lookup (null without screen stars) with its star count, and
    /// whether the cell's stars are drawn.
    /// </summary>
    public sealed class SkyV7WebGlCellTextures
    {
        public SkyV7WebGlCellTextures(Texture background, Texture attenuationLut, int starCount, bool drawStars)
        {
            Background = background;
            AttenuationLut = attenuationLut;
            StarCount = starCount;
            DrawStars = drawStars;
        }

        public Texture Background { get; }
        public Texture AttenuationLut { get; }
        public int StarCount { get; }
        public bool DrawStars { get; }
    }

    /// <summary>
    /// Bridge from the browser-side sky cells (the WebGL plugin of SkyV7WebGlBackend) to Unity
    /// textures. The plugin is part of the WebGL player only; outside it the bridge has no cells.
    /// </summary>
    internal sealed class SkyV7WebGlTextureBridge : ISkyV7WebGlTextureBridge
    {
        public bool TryGetReadyCell(int cell, int size, SkyCellFormat format,
            out SkyV7WebGlCellTextures textures, out long generation)
        {
            textures = null;
            generation = 0;
            return false;
        }

        public bool IsAlive(int cell, SkyV7WebGlCellTextures textures, long generation) => false;

        public void Dispose() { }
    }

    /// <summary>
    /// WebGL counterpart of SkyV7NativePreparedViewAccess: reads the ready cells of the prepared
    /// store (flight) or of the neighbour runtime (neighbour presentation) through the texture
    /// bridge, and tells its users when its cells are gone (Invalidated).
    /// </summary>
    public sealed class SkyV7WebGlPreparedViewAccess :
        ISkyV7PreparedViewAccess<SkyPreparedKey, SkyV7WebGlCellTextures>, IDisposable
    {
        readonly SkyPreparedStore store;
        readonly SkyNeighbourRuntime neighbours;
        readonly ISkyV7WebGlTextureBridge bridge;
        bool disposed;

        internal SkyV7WebGlPreparedViewAccess(SkyPreparedStore store, ISkyV7WebGlTextureBridge bridge)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        internal SkyV7WebGlPreparedViewAccess(SkyNeighbourRuntime neighbours, ISkyV7WebGlTextureBridge bridge)
        {
            this.neighbours = neighbours ?? throw new ArgumentNullException(nameof(neighbours));
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        public event Action Invalidated;

        /// <summary>True when the cells come from the neighbour runtime, not the flight store.</summary>
        public bool IsNeighbourPresentation => neighbours != null;

        public SkyV7InputHash InputHashOf(SkyPreparedKey key) => key.Input;
        public int GeneratorVersionOf(SkyPreparedKey key) => key.GeneratorVersion;

        public bool TryReadReady(int sectorId, out SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures> cell)
        {
            cell = null;
            if (disposed || !TryLocate(sectorId, false, out int index, out int cellGeneration, out var key))
                return false;
            if (!bridge.TryGetReadyCell(index, 0, default, out var textures, out long generation) || textures == null)
                return false;
            cell = new SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures>(
                key, index, cellGeneration, generation, textures, SkyV7ViewParts.Complete);
            return true;
        }

        /// <summary>A covered-entry cell of the sector is ready (the neighbour burst or the store).</summary>
        public bool TryReadCoveredReady(int sectorId)
            => !disposed && TryLocate(sectorId, true, out int index, out _, out _) &&
               bridge.TryGetReadyCell(index, 0, default, out var textures, out _) && textures != null;

        public bool IsResourceAlive(SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures> cell)
        {
            if (disposed || cell == null) return false;
            bool cellReady = neighbours != null
                ? neighbours.IsReadyCell(cell.Cell, cell.CellGeneration, cell.Key)
                : store.Policy != null && cell.Cell >= 0 && cell.Cell < store.Policy.Cells.Count &&
                  store.ContentOf(cell.Cell) == cell.Key &&
                  store.Policy.Cells[cell.Cell].Generation == cell.CellGeneration;
            return cellReady && bridge.IsAlive(cell.Cell, cell.Resource, cell.GpuGeneration);
        }

        public bool TryRetain(SkyV7ReadyCell<SkyPreparedKey, SkyV7WebGlCellTextures> cell, out IDisposable pin)
        {
            pin = null;
            if (!IsResourceAlive(cell)) return false;
            pin = new Pin();
            return true;
        }

        bool TryLocate(int sector, bool covered, out int index, out int generation, out SkyPreparedKey key)
        {
            index = -1; generation = 0; key = default;
            if (neighbours != null)
            {
                bool found = covered
                    ? neighbours.TryGetCoveredReadyWork(sector, out var work)
                    : neighbours.TryGetReadyWork(sector, out work);
                if (!found) return false;
                index = work.Cell; generation = work.Generation; key = work.Key;
                return true;
            }
            var policy = store.Policy;
            if (policy == null || !store.TryGetReady(sector, out index)) return false;
            var content = store.ContentOf(index);
            if (content == null) return false;
            key = content.Value;
            generation = policy.Cells[index].Generation;
            return true;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            bridge.Dispose();
            Invalidated?.Invoke();
        }

        // The browser keeps the cell's textures; a pin holds nothing on this side.
        sealed class Pin : IDisposable
        {
            public void Dispose() { }
        }
    }

    /// <summary>
    /// Options of a WebGL engine: the engine's own options with the cache descriptor the browser
    /// cache keys on (engine, input, recipe, look, cell size and format, build and compare tag).
    /// </summary>
    internal static class SkyV7WebGlCacheDescriptor
    {
        internal static string Inject(string optionsJson, string engineKey, string inputHash, string recipeJson,
            string lookKey, int cellSize, SkyCellFormat cellFormat, string buildGuid, string buildVersion,
            string compareTag)
        {
            string options = string.IsNullOrWhiteSpace(optionsJson) ? "{}" : optionsJson.Trim();
            if (!options.StartsWith("{", StringComparison.Ordinal) || !options.EndsWith("}", StringComparison.Ordinal))
                throw new ArgumentException("Engine options must be a JSON object", nameof(optionsJson));
            string descriptor = "\"cache\":{" +
                "\"engine\":" + Quote(engineKey) + "," +
                "\"input\":" + Quote(inputHash) + "," +
                "\"recipe\":" + Quote(SkyV7Hash(recipeJson)) + "," +
                "\"look\":" + Quote(lookKey) + "," +
                "\"size\":" + cellSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                "\"format\":" + Quote(cellFormat.ToString()) + "," +
                "\"build\":" + Quote(buildGuid) + "," +
                "\"version\":" + Quote(buildVersion) + "," +
                "\"compare\":" + Quote(compareTag) + "}";
            string body = options.Substring(1, options.Length - 2).Trim();
            return "{" + body + (body.Length > 0 ? "," : "") + descriptor + "}";
        }

        static string SkyV7Hash(string text)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        static string Quote(string value)
        {
            var text = new System.Text.StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                if (c == '"' || c == '\\') text.Append('\\').Append(c);
                else if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
                else text.Append(c);
            }
            return text.Append('"').ToString();
        }
    }
}
