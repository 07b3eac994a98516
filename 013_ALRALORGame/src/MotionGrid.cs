/*
 * Turns a JSON-tuned profile and the ship's motion into per-frame parameters for a motion grid.
 * MotionGridProfile loads from the user settings folder, else from the streaming assets copy, else
 * uses built-in values. It falls back to defaults with a warning when the file cannot be read, is
 * malformed, or is out of range. MotionGridFrame.TryCreate sizes the grid from speed times
 * coverage time and picks a line-spacing pair and blend for that distance. It also wraps the
 * sector position into a phase that keeps the lines fixed to the world.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ALRALOR.Network;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ALRALOR.Game
{
    internal readonly struct MotionGridFrame
    {
        /// <summary>
        /// Coarsest line spacing in meters, and also the period used to wrap the grid phase.
        /// </summary>
        const float LargestStep = 1000f;

        internal readonly Vector3 Center;
        internal readonly Vector2 PhaseXZ;
        internal readonly float Radius;
        internal readonly float FineStep;
        internal readonly float CoarseStep;
        internal readonly float Transition;
        internal readonly float SpeedOpacity;

        MotionGridFrame(Vector3 center, Vector2 phaseXZ, float radius,
            float fine, float coarse, float transition, float speedOpacity)
        {
            Center = center;
            PhaseXZ = phaseXZ;
            Radius = radius;
            FineStep = fine;
            CoarseStep = coarse;
            Transition = transition;
            SpeedOpacity = speedOpacity;
        }

        internal static bool TryCreate(MotionGridProfile profile, int shipSector,
            int cameraSector, Vector2 sectorPosition, Vector3 renderPosition,
            Vector2 velocity, float heightOffset, out MotionGridFrame frame)
        {
            frame = default;
            // A grid is produced only for a positive sector shared by ship and camera. NaN or
            // infinite position or velocity rejects the frame.
            if (shipSector <= 0 || shipSector != cameraSector ||
                !Finite(sectorPosition.x) || !Finite(sectorPosition.y) ||
                !Finite(velocity.x) || !Finite(velocity.y)) return false;

            Vector3 center = renderPosition + Vector3.up * heightOffset;
            // Squaring in double keeps large velocity components from overflowing before the root
            // is taken.
            float speed = (float)Math.Sqrt((double)velocity.x * velocity.x + (double)velocity.y * velocity.y);
            float distance = speed * profile.CoverageSeconds;
            // The radius covers where the ship will be after CoverageSeconds, but never less than
            // the minimum. At 30 m/s and 1 s, distance is 30 and radius is the 50 m minimum.
            float radius = Mathf.Max(profile.MinimumRadiusMeters, distance);
            if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z) ||
                !Finite(radius) || radius < 0f || !(profile.CoverageSeconds > 0f)) return false;

            float fine, coarse, transition;
            // Below the fine band's end, 10 m lines fade into 100 m lines. Below the coarse band's
            // end, 100 m lines fade into 1000 m lines. Beyond that, only 1000 m lines remain. With
            // defaults, distance 75 gives InverseLerp 0.5 in band 50 to 100, and SmoothStep keeps
            // it at 0.5.
            if (distance < profile.FineTransitionMeters.y) { fine = 10f; coarse = 100f;
                transition = MotionGridProfile.TransitionAt(distance, profile.FineTransitionMeters); }
            else if (distance < profile.CoarseTransitionMeters.y) { fine = 100f; coarse = LargestStep;
                transition = MotionGridProfile.TransitionAt(distance, profile.CoarseTransitionMeters); }
            else { fine = coarse = LargestStep; transition = 0f; }

            // Each coordinate wraps into 0 up to 1000, so -250 becomes 750. Since 1000 is a
            // multiple of every spacing, all line sets stay aligned.
            Vector3 phase = PlaneMapping.PlanePositionToWorld(Phase(sectorPosition.x), Phase(sectorPosition.y), 0f);
            frame = new MotionGridFrame(center, new Vector2(phase.x, phase.z),
                radius, fine, coarse, transition, profile.SpeedOpacityAt(speed));
            return true;
        }

        static float Phase(float coordinate)
        {
            // The C# remainder keeps the dividend's sign, so negative coordinates need LargestStep
            // added back.
            float phase = coordinate % LargestStep;
            return phase < 0f ? phase + LargestStep : phase;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class MotionGridProfile
    {
        internal const string FileName = "MotionGrid.json";

        [JsonProperty] internal float CoverageSeconds = 1f;
        [JsonProperty] internal float Intensity = 0.2f;
        [JsonProperty] internal float MinimumSpeedMps = 5f;
        [JsonProperty] internal float SpeedFadeWidthMps = 5f;
        [JsonProperty] internal float MinimumRadiusMeters = 50f;
        [JsonProperty] float FineTransitionStartMeters = 50f;
        [JsonProperty] float FineTransitionEndMeters = 100f;
        [JsonProperty] float CoarseTransitionStartMeters = 500f;
        [JsonProperty] float CoarseTransitionEndMeters = 1000f;
        [JsonProperty] internal bool StartEnabled;

        // Non-user visual constants. They intentionally do not widen the schema.
        internal float BaseAlpha = 0.32f;
        internal Color LineColor = new Color(0.72f, 0.67f, 0.59f, 1f);
        internal readonly float LineWidthPixels = 1f;
        internal readonly float EdgeFadeStart = 0.65f;
        internal readonly Vector2 HorizonFadeDegrees = new Vector2(0.5f, 3f);
        internal readonly Vector2 SpacingFadePixels = new Vector2(6f, 12f);

        internal Vector2 FineTransitionMeters =>
            new Vector2(FineTransitionStartMeters, FineTransitionEndMeters);

        internal Vector2 CoarseTransitionMeters =>
            new Vector2(CoarseTransitionStartMeters, CoarseTransitionEndMeters);

        internal static MotionGridProfile LoadFromDisk(string streamingAssetsRoot, string userSettingsRoot = null)
        {
            try
            {
                // A user overlay replaces the whole shipped parameter set; no
                // member is inherited from Game/MotionGrid.json.
                string json = ReadJson(userSettingsRoot) ?? ReadJson(streamingAssetsRoot);
                // When no file exists at either root, plain defaults are returned without a
                // warning.
                return json == null ? new MotionGridProfile() : FromJsonOrDefaults(json);
            }
            catch (IOException error) { return UseDefaults(error.Message); }
            catch (UnauthorizedAccessException error) { return UseDefaults(error.Message); }
        }

        /// <summary>
        /// A missing file or folder returns null. Other IO and access errors propagate to
        /// LoadFromDisk, which catches them.
        /// </summary>
        static string ReadJson(string root)
        {
            if (root == null) return null;
            try { return File.ReadAllText(Path.Combine(root, FileName)); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        internal static MotionGridProfile FromJsonOrDefaults(string json)
        {
            try
            {
                MotionGridProfile profile = new MotionGridProfile();
                // Unknown members and trailing content after the object throw JsonException and
                // lead to defaults. Members absent from the file keep their built-in values.
                JsonConvert.PopulateObject(json, profile, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error,
                    CheckAdditionalContent = true,
                });
                return profile.IsValid() ? profile : UseDefaults("параметры вне допустимых диапазонов");
            }
            catch (JsonException error) { return UseDefaults(error.Message); }
        }

        internal static MotionGridProfile UseDefaults(string reason)
        {
            Debug.LogWarning($"[MotionGrid] {FileName}: {reason}. Применены стартовые параметры.");
            return new MotionGridProfile();
        }

        /// <summary>
        /// Keeps the bands ordered: 0 &lt; fine start &lt; fine end &lt;= coarse start &lt; coarse
        /// end. This gives TransitionAt non-empty bands and TryCreate increasing tiers. Any NaN
        /// fails these comparisons.
        /// </summary>
        bool IsValid() =>
            float.IsFinite(CoverageSeconds) && CoverageSeconds > 0f &&
            Intensity >= 0f && Intensity <= 1f && MinimumSpeedMps >= 0f &&
            SpeedFadeWidthMps >= 0f && float.IsFinite(MinimumSpeedMps + SpeedFadeWidthMps) &&
            float.IsFinite(MinimumRadiusMeters) && MinimumRadiusMeters >= 0f &&
            FineTransitionStartMeters > 0f &&
            FineTransitionStartMeters < FineTransitionEndMeters &&
            FineTransitionEndMeters <= CoarseTransitionStartMeters &&
            CoarseTransitionStartMeters < CoarseTransitionEndMeters &&
            float.IsFinite(CoarseTransitionEndMeters);

        internal float SpeedOpacityAt(float speed)
        {
            // Opacity is zero below the minimum speed and eases up to one across the fade width.
            // With defaults, 7.5 m/s gives t 0.5 and opacity 0.5. A zero width jumps straight to
            // full opacity.
            if (speed < MinimumSpeedMps) return 0f;
            return SpeedFadeWidthMps == 0f ? 1f
                : Mathf.SmoothStep(0f, 1f, (speed - MinimumSpeedMps) / SpeedFadeWidthMps);
        }

        /// <summary>
        /// InverseLerp clamps to 0 through 1, so distances before or past the band give 0 or 1.
        /// </summary>
        internal static float TransitionAt(float coverageDistance, Vector2 band) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(band.x, band.y, coverageDistance));
    }
}
