/*
 * Builds a 129-texel colour and gain lookup indexed by the base-2 log of a Doppler factor, at
 * 0.09375 per texel with factor 1 at the centre texel 64. It uploads the table as a texture for
 * the shaders whose property ids it holds. The table comes from a recipe's knots or, when there
 * are no knots, from a default JSON resource. For each light temperature it derives and caches a
 * second table for reflected light, which ColorMultiplier samples on the CPU; Dispose destroys
 * every texture it made.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    internal sealed class SkyV7Doppler : IDisposable
    {
        /// <summary>
        /// 129 texels span log2 factors from -6 to +6 (64 × 0.09375 = 6), that is, factors from
        /// 1/64 to 64.
        /// </summary>
        const int Size = 129;
        readonly Color[] response;
        /// <summary>
        /// Keyed by the clamped temperature, so each distinct value adds a table and a texture that
        /// stay until Dispose.
        /// </summary>
        readonly Dictionary<float, (Color[] colors, Texture2D texture)> reflected = new();
        internal static readonly int MotionId = Shader.PropertyToID("_SkyV7DopplerMotion");
        internal static readonly int GammaId = Shader.PropertyToID("_SkyV7DopplerGamma");
        internal static readonly int ProfileId = Shader.PropertyToID("_SkyV7DopplerProfile");
        internal static readonly int GeometryOnlyId = Shader.PropertyToID("_SkyV7DopplerGeometryOnly");
        internal static readonly int HeightId = Shader.PropertyToID("_SkyV7DopplerTargetHeight");

        internal SkyV7Doppler(DopplerRecipe profile)
        {
            Recipe = profile;
            response = Colors(profile);
            Texture = CreateTexture(response, profile.Id);
        }

        internal DopplerRecipe Recipe { get; }
        internal Texture2D Texture { get; }

        internal bool Matches(DopplerRecipe other)
        {
            if (ReferenceEquals(Recipe, other)) return true;
            // Matching id and version are not enough on their own; the knots are also compared one
            // by one.
            if (Recipe.Id != other.Id || Recipe.Version != other.Version ||
                Recipe.Knots.Count != other.Knots.Count) return false;
            for (var index = 0; index < Recipe.Knots.Count; index++)
                if (Recipe.Knots[index] != other.Knots[index]) return false;
            return true;
        }

        static Color[] Colors(DopplerRecipe profile)
        {
            var colors = new Color[Size];
            if (profile.Knots.Count == 0)
            {
                var source = Resources.Load<TextAsset>("SkyV7DopplerDefault").text;
                var response = JsonUtility.FromJson<DefaultResponse>(source);
                for (var index = 0; index < Size; index++)
                {
                    // Signed texel offset from the centre. tanh keeps saturation within -1 to 1,
                    // with positive offsets leaning to the blue colour and negative ones to red.
                    // Alpha is a gain raised to |saturation|; e.g. saturation 0.5 with maxGain 4
                    // gives alpha 2.
                    var plus = index - Size / 2;
                    var saturation = (float)Math.Tanh(plus * 0.09375f * response.slope);
                    var channel = saturation >= 0 ? response.blue : response.red;
                    var color = Color.Lerp(
                        Color.white,
                        channel,
                        Mathf.Abs(saturation));
                    color.a = Mathf.Pow(
                        saturation >= 0 ? response.maxGain : response.minGain,
                        Mathf.Abs(saturation));
                    colors[index] = color;
                }
            }
            else
            {
                var upper = 1;
                for (var index = 0; index < Size; index++)
                {
                    var d = (index - Size / 2) * 0.09375;
                    if (profile.Knots.Count == 1)
                    {
                        colors[index] = ToColor(profile.Knots[0]);
                        continue;
                    }
                    while (upper < profile.Knots.Count - 1 && profile.Knots[upper].Log2D < d) upper++;
                    var lower = profile.Knots[upper - 1];
                    var next = profile.Knots[upper];
                    colors[index] = Color.Lerp(ToColor(lower), ToColor(next),
                        (float)((d - lower.Log2D) / (next.Log2D - lower.Log2D)));
                }
            }
            // Factor 1 is always neutral white with gain 1, whatever the recipe says.
            colors[64] = Color.white;
            return colors;
        }

        static Color ToColor(DopplerKnot k) => new((float)k.Red, (float)k.Green, (float)k.Blue, (float)k.Gain);

        static Texture2D CreateTexture(Color[] colors, string name)
        {
            var texture = new Texture2D(Size, 1, TextureFormat.RGBAHalf, false, true)
            {
                name = "SkyGen Doppler " + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            texture.SetPixels(colors);
            // The second argument makes the texture non-readable, dropping the CPU copy after
            // upload.
            texture.Apply(false, true);
            return texture;
        }

        internal static Texture2D CreateDefaultProfile() => CreateTexture(Colors(DopplerRecipe.Default), "default");
        (Color[] colors, Texture2D texture) Reflected(double temperature)
        {
            // Non-positive, NaN or infinite temperatures fall back to 6500 K; other values are
            // clamped to 1000–40000 K.
            var key = temperature > 0 && !double.IsInfinity(temperature)
                ? Mathf.Clamp((float)temperature, 1000f, 40000f) : 6500f;
            if (reflected.TryGetValue(key, out var value)) return value;
            var colors = new Color[Size];
            var reflection = Mathf.CorrelatedColorTemperatureToRGB(key);
            var luminance = 0.2126f * reflection.r + 0.7152f * reflection.g + 0.0722f * reflection.b;
            for (var index = 0; index < Size; index++)
            {
                var paired = response[index];
                // A shift up to 1 scales the channel directly; any excess is weighted by luminance
                // over that channel's reflected value, then multiplied by the gain in alpha. E.g.
                // shift 1.5, luminance 0.8 and value 0.4 give 1 + 0.8 × 0.5 / 0.4 = 2, times the
                // gain.
                float Channel(float value, float shift) =>
                    (Mathf.Min(1f, shift) + luminance * Mathf.Max(0f, shift - 1f) / Mathf.Max(0.1f, value)) * paired.a;
                colors[index] = new Color(Channel(reflection.r, paired.r), Channel(reflection.g, paired.g),
                    Channel(reflection.b, paired.b), 1f);
            }
            value = (colors, CreateTexture(colors, Recipe.Id + " reflected"));
            reflected.Add(key, value);
            return value;
        }

        internal Texture2D ReflectedLightCurve(double temperature) => Reflected(temperature).texture;
        internal Color ColorMultiplier(double d, double temperature)
        {
            // Non-positive or NaN factors, and exactly 1, return white without touching the cache.
            if (!(d > 0) || d == 1) return Color.white;
            var colors = Reflected(temperature).colors;
            // Maps the factor to a fractional texel and clamps it to the table ends; e.g. d = 2
            // gives 64 + 1 / 0.09375 ≈ 74.67, blending texels 74 and 75 at 0.67.
            var position = Math.Max(0, Math.Min(128, 64 + Math.Log(d, 2) * (1.0 / 0.09375)));
            var lower = (int)position;
            return Color.Lerp(colors[lower], colors[Math.Min(128, lower + 1)], (float)(position - lower));
        }

        public void Dispose()
        {
            Destroy(Texture);
            foreach (var value in reflected.Values) Destroy(value.texture);
            reflected.Clear();
        }

        static void Destroy(Texture texture)
        {
            // Object.Destroy works only in play mode; outside it DestroyImmediate is needed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        [Serializable]
        sealed class DefaultResponse
        {
            /// <summary>
            /// These defaults give no tint and unit gain for any key missing from the JSON.
            /// </summary>
            public float slope = 1, minGain = 1, maxGain = 1;
            public Color red = Color.white, blue = Color.white;
        }
    }
}
