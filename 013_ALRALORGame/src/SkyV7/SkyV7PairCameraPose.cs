using System;
using System.Globalization;
using UnityEngine;

namespace ALRALOR.Game.SkyV7 {
    // Камера пары: координатный режим среза и дополнительный вращение кадра.
    // Без spin поза остаётся точным yaw/pitch; со spin yaw течёт по Time.realtimeSinceStartup.
    // Ключи skyPair доступны только WebGL Development: бесключевая камера остаётся свободной;
    // release WebGL полностью игнорирует параметры и таймер.
    internal static class SkyV7PairCameraPose {
        static bool parsed, active;
        static float yaw, pitch, spin;

        internal static bool TryResolve(bool webgl, bool development, string query,
            out float resolvedYaw, out float resolvedPitch, out string reason) {
            return TryResolve(webgl, development, query, out resolvedYaw, out resolvedPitch, out _, out reason);
        }

        internal static bool TryResolve(bool webgl, bool development, string query,
            out float resolvedYaw, out float resolvedPitch, out float resolvedSpin, out string reason) {
            resolvedYaw = resolvedPitch = resolvedSpin = 0f;
            reason = "";
            string yawText = null, pitchText = null, spinText = null;
            bool hasYaw = false, hasPitch = false, hasSpin = false;
            foreach (string part in (query ?? "").TrimStart('?')
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                int split = part.IndexOf('=');
                string name = split < 0 ? part : part.Substring(0, split);
                string value = split < 0 ? "" : part.Substring(split + 1);
                if (name == "skyPairYaw") { hasYaw = true; yawText = value; }
                else if (name == "skyPairPitch") { hasPitch = true; pitchText = value; }
                else if (name == "skyPairSpin") { hasSpin = true; spinText = value; }
            }
            if (!hasYaw && !hasPitch && !hasSpin) return false;
            if (!webgl || !development) {
                reason = "поза пар доступна только WebGL Development"; return false;
            }
            if (!hasYaw || !hasPitch) {
                reason = "skyPairYaw и skyPairPitch задаются вместе"; return false;
            }
            var inv = NumberStyles.Float | NumberStyles.AllowLeadingSign;
            if (!float.TryParse(yawText, inv, CultureInfo.InvariantCulture, out resolvedYaw)
                || !float.TryParse(pitchText, inv, CultureInfo.InvariantCulture, out resolvedPitch)
                || (hasSpin && !float.TryParse(spinText, inv, CultureInfo.InvariantCulture, out resolvedSpin))
                || float.IsNaN(resolvedYaw) || float.IsInfinity(resolvedYaw)
                || float.IsNaN(resolvedPitch) || float.IsInfinity(resolvedPitch)
                || float.IsNaN(resolvedSpin) || float.IsInfinity(resolvedSpin)
                || resolvedPitch < -89.9f || resolvedPitch > 89.9f) {
                reason = "некорректная поза skyPairYaw/skyPairPitch/skyPairSpin"; return false;
            }
            return true;
        }

        internal static float ResolveYaw(float absoluteYaw, float degreesPerSecond, float elapsedSeconds) {
            return absoluteYaw + degreesPerSecond * elapsedSeconds;
        }

        internal static void Apply(Transform camera, float absoluteYaw, float absolutePitch) {
            if (camera != null) camera.rotation = Quaternion.Euler(absolutePitch, absoluteYaw, 0f);
        }

        internal static void ApplyIfRequested(Transform camera) {
#if UNITY_WEBGL && SKY_CAMERA_DEVELOPMENT
            if (!parsed) {
                string query = Application.absoluteURL;
                int question = (query ?? "").IndexOf('?');
                active = TryResolve(true, true, question >= 0 ? query.Substring(question) : "", out yaw, out pitch, out spin, out var reason);
                if (!active && reason.Contains("некорректная")) {
                    Debug.LogWarning("[SkyV7] " + reason + "; использую свободную модель камеры");
                }
                parsed = true;
            }
            if (!active || camera == null) return;
            float resolvedYaw = spin == 0f ? yaw : ResolveYaw(yaw, spin, Time.realtimeSinceStartup);
            Apply(camera, resolvedYaw, pitch);
#endif
        }
    }
}
