/*
 * Validates a sector's brararo JSON payload and, when every check passes, builds the
 * SectorBraraRoData the view uses. TryRead parses the text with JsonUtility, then has CheckHeader
 * compare the header against the fixed format, version, profile, variant and layout constants and
 * against the requested sector. It then matches each of the four plane entries to the name
 * BraraRoDelivery derives from the sector key, and finds a loaded cubemap with that name.
 * Parameters and display values are range-checked last. Each failure returns false with a message
 * and a null result, and nothing is filled in from defaults.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Reads the sector brararo data payload into the view-side data: parameters, display constants and the plane cubemaps,
    /// resolved by name and strictly bound to the sector that shipped the data. Failed files give nothing.
    /// 
    /// No fallback, by design: a missing or invalid payload turns the view off, never a sibling sector's data.
    /// </summary>
    public static class SectorBraraRoReader
    {
        /// <summary>
        /// Number of plane entries the header must list and of cubemaps handed to BraraRoCubemaps,
        /// indexed 0 to 3.
        /// </summary>
        private const int ShippedPlanes = 4;
        private const string DataFormat = "u2.sky.sector-speed.v1";
        private const string DataVersion = "sky-speed-spectral-v6-cs-2";
        private const string Profile = "H1";
        private const string PlaneLayout = "hybrid";
        /// <summary>
        /// Default for a payload that lacks sectorId, so such a payload fails the sector match for
        /// any sectorId other than -1.
        /// </summary>
        private const int NoSector = -1;

        public static bool TryRead(
            int sectorId,
            string text,
            IReadOnlyList<Texture> textures,
            out SectorBraraRoData data,
            out string error)
        {
            // Cleared first so every failing return leaves data null.
            data = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "no brararo data";
                return false;
            }

            FileJson file;
            try
            {
                // JsonUtility throws ArgumentException on malformed text; keys the payload lacks
                // keep FileJson's field initializers.
                file = JsonUtility.FromJson<FileJson>(text);
            }
            catch (ArgumentException exception)
            {
                error = "brararo data is not JSON: " + exception.Message;
                return false;
            }

            if (file == null)
            {
                error = "brararo data is empty";
                return false;
            }

            // Besides the header values, CheckHeader guarantees planes is non-null with exactly
            // ShippedPlanes entries, which the indexing below relies on.
            if (!CheckHeader(sectorId, file, out error))
            {
                return false;
            }

            var planes = new Cubemap[ShippedPlanes];
            for (int i = 0; i < ShippedPlanes; i++)
            {
                // A null entry becomes an empty PlaneJson, so it goes through the same comparison
                // and reports its fields instead of throwing.
                PlaneJson plane = file.planes[i] ?? new PlaneJson();
                // The expected name is built from the payload's sectorKey, which CheckHeader
                // already tied to sectorId, so a cubemap shipped for another sector carries
                // another name.
                string expectedAsset = BraraRoDelivery.PlaneAssetName(file.sectorKey, i);
                if (!string.Equals(plane.role, BraraRoDelivery.Role(i), StringComparison.Ordinal)
                    || !string.Equals(plane.asset, expectedAsset, StringComparison.Ordinal)
                    || !string.Equals(plane.format, BraraRoDelivery.PlaneFormat(i), StringComparison.Ordinal))
                {
                    error = $"plane {i} is '{plane.role}/{plane.asset}/{plane.format}', expected "
                        + $"'{BraraRoDelivery.Role(i)}/{expectedAsset}/{BraraRoDelivery.PlaneFormat(i)}'";
                    return false;
                }

                // The lookup uses the exact name only; a cubemap's position in textures does not
                // matter.
                planes[i] = Find(textures, expectedAsset);
                if (planes[i] == null)
                {
                    error = $"brararo plane '{expectedAsset}' is not loaded (missing or of another sector)";
                    return false;
                }
            }

            // A missing braraRo block falls back to NaN scalars and a -1 divisor, which IsValid
            // judges, rather than to usable values.
            BraraRoJson json = file.braraRo ?? new BraraRoJson();
            var parameters = new BraraRoParameters(
                json.coldDustShare,
                json.floorGlow,
                json.floorGlowWarmAddition,
                json.glowThreshold,
                json.glowWeight,
                json.glowInWebGl,
                json.webGlComponentDivisor);
            if (!parameters.IsValid())
            {
                error = "braraRo parameters are out of range";
                return false;
            }

            DisplayJson display = file.display ?? new DisplayJson();
            // IsFinitePositive rejects the NaN left by a missing key, as well as zero, negatives
            // and infinities.
            if (!IsFinitePositive(display.saturation) || !IsFinitePositive(display.skyboxMultiplier))
            {
                error = "display saturation and skybox multiplier must be positive numbers";
                return false;
            }

            // planes[0] to planes[3] keep payload order, which the role check above tied to
            // indices 0 to 3.
            data = new SectorBraraRoData(
                sectorId,
                new BraraRoCubemaps(planes[0], planes[1], planes[2], planes[3]),
                parameters,
                display.saturation,
                display.skyboxMultiplier);
            // An empty string marks success, so error is non-null on every return path.
            error = string.Empty;
            return true;
        }

        // The header repeats everything the asset name already says, so a mislabeled payload — one sector's
        // bytes under another's name, or another format or version — is refused instead of defaulted.
        private static bool CheckHeader(int sectorId, FileJson file, out string error)
        {
            error = string.Empty;
            // When SectorSkyIdentity yields no key for this id, the exact-match test is skipped,
            // but a blank sectorKey is refused either way.
            string expectedKey = SectorSkyIdentity.SectorKey(sectorId);
            // The else-if chain stops at the first mismatch, so the message names one problem
            // only. The order is format, sector id, key, data version, the profile triple, then
            // plane count.
            if (!string.Equals(file.format, DataFormat, StringComparison.Ordinal))
            {
                error = $"format '{file.format}', expected '{DataFormat}'";
            }
            else if (file.sectorId != sectorId)
            {
                error = $"brararo data of sector {file.sectorId}";
            }
            else if (string.IsNullOrWhiteSpace(file.sectorKey)
                     || (expectedKey.Length > 0 && !string.Equals(file.sectorKey, expectedKey, StringComparison.Ordinal)))
            {
                error = $"brararo data of sector key '{file.sectorKey}', expected '{expectedKey}'";
            }
            else if (!string.Equals(file.dataVersion, DataVersion, StringComparison.Ordinal))
            {
                error = $"speed data version '{file.dataVersion}', the client reads"
                    + $" '{DataVersion}'";
            }
            else if (!string.Equals(file.profile, Profile, StringComparison.Ordinal)
                     || !string.Equals(file.variant,
                         BraraRoPackingVariant.FullChannels.ToString(),
                         StringComparison.Ordinal)
                     || !string.Equals(file.planeLayout, PlaneLayout, StringComparison.Ordinal))
            {
                error = $"profile '{file.profile}/{file.variant}/{file.planeLayout}', expected '"
                    + Profile + "/"
                    + $"{BraraRoPackingVariant.FullChannels}/"
                    + $"{PlaneLayout}'";
            }
            else if (file.planes == null || file.planes.Length != ShippedPlanes)
            {
                error = $"{(file.planes == null ? 0 : file.planes.Length)} planes,"
                    + $" expected {ShippedPlanes}";
            }

            // Any branch that wrote a message makes this false; an untouched empty error means
            // every check passed.
            return error.Length == 0;
        }

        private static Cubemap Find(IReadOnlyList<Texture> textures, string name)
        {
            if (textures == null)
            {
                return null;
            }

            for (int i = 0; i < textures.Count; i++)
            {
                // The explicit != null also drops a destroyed cubemap, which Unity's overloaded
                // comparison treats as null even though the reference is set.
                if (textures[i] is Cubemap cubemap && cubemap != null && string.Equals(cubemap.name, name, StringComparison.Ordinal))
                {
                    return cubemap;
                }
            }

            // Also null when textures is null or holds no cubemap with exactly this name.
            return null;
        }

        /// <summary>
        /// For example, 0, -2, NaN and PositiveInfinity all give false, while 1.5 gives true; NaN
        /// already fails at the first comparison.
        /// </summary>
        private static bool IsFinitePositive(double value)
            => value > 0D && !double.IsInfinity(value) && !double.IsNaN(value);

        // JsonUtility fills these field by field, so the inits are only the default for keys a payload lacks.
        // The required scalars are NaN: '= 0' would hand JsonUtility a real zero, and the range check could
        // never tell a missing coldDustShare from a shipped one.
        [Serializable]
        private sealed class FileJson
        {
            public string format = string.Empty;
            public int sectorId = NoSector;
            public string sectorKey = string.Empty;
            public string dataVersion = string.Empty;
            public string profile = string.Empty;
            public string variant = string.Empty;
            public string planeLayout = string.Empty;
            public PlaneJson[] planes = Array.Empty<PlaneJson>();
            public BraraRoJson braraRo = new BraraRoJson();
            public DisplayJson display = new DisplayJson();
        }

        [Serializable]
        private sealed class PlaneJson
        {
            public string role = string.Empty;
            public string asset = string.Empty;
            public string format = string.Empty;
        }

        [Serializable]
        private sealed class BraraRoJson
        {
            public double coldDustShare = double.NaN;
            public double floorGlow = double.NaN;
            public double floorGlowWarmAddition = double.NaN;
            public double glowThreshold = double.NaN;
            public double glowWeight = double.NaN;
            /// <summary>
            /// A bool has no missing marker, so an absent key reads as false.
            /// </summary>
            public bool glowInWebGl;
            /// <summary>
            /// The default of -1 marks the divisor as missing. It is passed through as is, and
            /// BraraRoParameters.IsValid judges it.
            /// </summary>
            public int webGlComponentDivisor = -1;
        }

        [Serializable]
        private sealed class DisplayJson
        {
            public double saturation = double.NaN;
            public double skyboxMultiplier = double.NaN;
        }
    }
}
