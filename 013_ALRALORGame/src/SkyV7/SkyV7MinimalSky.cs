/*
 * Builds a minimal Unity skybox material from a flat star catalog of eight floats per star. Each
 * time a different catalog array is supplied, it rebuilds the screen-star set and an all-white
 * attenuation texture, and one Dispose releases everything. The constructor runs SetCatalog with
 * an empty catalog, so the material's saturation and star flag are set from the start. A separate
 * budget class keeps up to five GPU cost samples for each power-of-two batch size from 1 to 256.
 * It uses the worst per-item cost it has seen to pick a batch size that fits a frame budget.
 */
using System;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    internal sealed class SkyV7MinimalSky : IDisposable
    {
        private float[] catalog;
        private Material skybox;
        private Texture2D attenuation;
        private SkyV7ScreenStars screenStars;
        private bool disposed;
        internal Material Skybox => skybox;
        internal Texture2D AttenuationLut => attenuation;
        internal SkyV7ScreenStars ScreenStars => screenStars;
        internal int StarCount => screenStars?.StarCount ?? 0;
        /// <summary>
        /// Counts 172 bytes per star plus 8 per attenuation texel; for example, 2000 stars on a
        /// 1024×2 texture give 344000 + 16384 = 360384.
        /// </summary>
        internal long KnownBytes => StarCount * 172L + (attenuation != null ? (long)attenuation.width * attenuation.height * 8L : 0L);
        internal SkyV7MinimalSky()
        {
            var shader = Resources.Load<Shader>("SkyV7MinimalSky");
            if (shader == null) throw new NotSupportedException("Шейдер минимального неба Sky v7 недоступен");
            // If material creation or the first SetCatalog throws, Dispose frees whatever was
            // created before the exception propagates.
            try { skybox = new Material(shader) { name = "Sky v7 minimal sky" }; SetCatalog(Array.Empty<float>(), 1f); }
            catch { Dispose(); throw; }
        }
        internal void SetCatalog(float[] bright, float saturation)
        {
            using (var _ = SkyV7CpuProfile.Begin("SkyV7.CPU.MinimalRead"))
            {
                if (disposed) throw new ObjectDisposedException(nameof(SkyV7MinimalSky));
                if (bright == null || bright.Length % 8 != 0) throw new ArgumentException("Каталог требует восемь float на звезду", nameof(bright));
                // This compares references, so passing the same array again skips the rebuild even
                // if its contents were edited; only saturation and the star flag are refreshed.
                if (catalog != bright)
                {
                    Texture2D att = null; SkyV7ScreenStars stars = null;
                    try
                    {
                        // The replacements are built before the old objects are released, so a
                        // failure at this stage leaves the previous ones in place.
                        att = CreateWhiteAttenuation(bright.Length / 8);
                        stars = new SkyV7ScreenStars(bright, att, true);
                        screenStars?.Dispose();
                        DestroyObject(attenuation);
                        stars.Register(skybox);
                        attenuation = att; screenStars = stars; catalog = bright;
                    }
                    catch { stars?.Dispose(); DestroyObject(att); throw; }
                }
                skybox.SetFloat("_Saturation", saturation);
                skybox.SetFloat("_HasStars", StarCount > 0 ? 1 : 0);
            }
        }
        private static Texture2D CreateWhiteAttenuation(int stars)
        {
            using (var _ = SkyV7CpuProfile.Begin("SkyV7.CPU.WhiteAttenuation"))
            {
                const int MaximumWidth = 1024;
                int width = Math.Min(MaximumWidth, Math.Max(1, stars));
                // Ceiling division into rows: 2500 stars gives width 1024 and height 3. Zero stars
                // gives a 1×1 texture. The checked sum throws OverflowException rather than
                // wrapping.
                int height = Math.Max(1, checked(stars + width - 1) / width);
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = "Sky v7 minimal white attenuation", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                try { var pixels = new Color32[width * height]; for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255); texture.SetPixels32(pixels); texture.Apply(false, false); return texture; }
                catch { DestroyObject(texture); throw; }
            }
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            screenStars?.Dispose(); screenStars = null;
            DestroyObject(attenuation); attenuation = null;
            DestroyObject(skybox); skybox = null;
            catalog = null;
        }
        private static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null) return;
            // Deferred Destroy is used only in play mode; outside it the object is destroyed
            // immediately.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
    }

    public sealed class SkyV7N1BatchBudget
    {
        public const int Repeats = 5; const int Levels = 9;
        public const int MaximumCount = 256;
        /// <summary>
        /// For each level, costs is a ring of the last five samples, counts holds the total samples
        /// recorded and growth holds the samples since that level was last cleared.
        /// </summary>
        readonly double[,] costs = new double[Levels, Repeats]; readonly int[] counts = new int[Levels]; readonly double[] sorted = new double[Repeats];
        int lastIssued = MaximumCount;
        readonly int[] growth = new int[Levels];
        static int Index(int count)
        {
            // Maps 1, 2, 4 … 256 to levels 0 to 8; any other count gives -1.
            for (int i = 0; i < Levels; i++) if (count == 1 << i) return i;
            return -1;
        }
        public static bool Positive(double value) { return value > 0d && !double.IsInfinity(value) && !double.IsNaN(value); }
        public void Reset() { Array.Clear(costs, 0, costs.Length); Array.Clear(counts, 0, counts.Length); Array.Clear(growth, 0, growth.Length); lastIssued = MaximumCount; }
        public bool HasMeasurement(int count) { return Index(count) >= 0 && counts[Index(count)] > 0; }
        public void RecordIssue(int count)
        {
            // A smaller batch clears growth at every level whose size is at least the new count.
            // For example, going from 64 to 16 clears levels 16 through 256, so those levels need
            // five fresh samples before Choose grows into them again.
            if (count < lastIssued) for (int level = 0; level < Levels; level++) if (1 << level >= count) growth[level] = 0;
            lastIssued = count;
        }
        public bool Observe(int count, double backgroundMs, double loadedMs)
        {
            int i = Index(count); double gpu = loadedMs - backgroundMs;
            // One unusable sample, including a loaded time not above the background time, wipes
            // all history.
            if (i < 0 || !Positive(backgroundMs) || !Positive(loadedMs) || !Positive(gpu)) { Reset(); return false; }
            return ObserveUpperBound(count, gpu);
        }
        public bool ObserveUpperBound(int count, double gpuMs)
        {
            int i = Index(count);
            if (i < 0 || !Positive(gpuMs)) { Reset(); return false; }
            // The sample overwrites slot counts % 5, so only the newest five are kept.
            costs[i, counts[i] % Repeats] = gpuMs; counts[i]++; growth[i]++; return true;
        }
        public double MedianMs(int count)
        {
            int i = Index(count); int n = i < 0 ? 0 : Math.Min(counts[i], Repeats); if (n == 0) return double.NaN;
            for (int index = 0; index < n; index++) sorted[index] = costs[i, index];
            Array.Sort(sorted, 0, n); return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2d;
        }
        public double PredictedMs(int count)
        {
            double worstBottleneck = 0d;
            for (int level = 0; level < Levels; level++)
                for (int i = 0; i < Math.Min(counts[level], Repeats); i++) worstBottleneck = Math.Max(worstBottleneck, costs[level, i] / (1 << level));
            // With 0.5 ms per item, a batch of 8 predicts 0.5·8·1.5 + 0.05 = 6.05 ms. With no
            // samples the prediction is infinite.
            return worstBottleneck != 0d ? worstBottleneck * count * 1.5d + 0.05d : double.PositiveInfinity;
        }
        public int Choose(double budgetMs, int remaining)
        {
            if (!Positive(budgetMs)) return 1;
            double limit = Math.Min(12d, budgetMs), one = PredictedMs(1);
            // Returns 0 when even one item is predicted over the limit, which is capped at 12 ms.
            // With no samples the infinite prediction fails Positive, so the code goes on.
            if (Positive(one) && one > limit) return 0;
            int chosen = 1;
            // The size doubles only while the current level has five samples since its last clear
            // and the next size fits remaining, is at most twice the last issued size and stays
            // within the limit.
            for (int level = 0; level < Levels - 1 && growth[level] >= Repeats; level++)
            {
                int candidate = 1 << (level + 1);
                if (candidate > remaining || candidate > lastIssued * 2 || PredictedMs(candidate) > limit) break;
                chosen = candidate;
            }
            return chosen;
        }
    }
}
