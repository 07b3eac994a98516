/*
 * Turns a planet disk's rest direction, orientation and angular size into the apparent pose seen
 * from a moving observer, for CelestialPlanetRig.PlaceFor. TryResolveForView picks the
 * relativistic context: a BraraRoViewContextSource supplies its frame's context only while that
 * frame is moving, and any other source supplies CurrentViewContext. The private TryResolve
 * rejects a missing context, zero Beta and invalid rest input. It then has CelestialDiskRelativity
 * transform the disk and packs the centre, up axis, radius and colour multipliers into a
 * CelestialSpeedPose. A false result tells the caller to keep the rest pose.
 */
using ALRALOR.Shared.Sky.V5.Relativity;
using UnityEngine;

namespace ALRALOR.Game
{
    public static class CelestialSpeedMath
    {
        public const string DopplerTintProperty = "_DopplerTint";

        /// <summary>Покоевый единичный тон: меняет только мультипликативный цвет, не геометрию диска.</summary>
        public static readonly Vector4 RestTint = new Vector4(1f, 1f, 1f, 1f);

        /// <summary>
        /// Проверяет класс G3 (космос и поверхность по одной модели) до использования геометрии G1 или Доплера
        /// G2a. Без контекста или в покое поза не меняется.
        /// </summary>
        public static bool TryResolve(RelativisticViewContext context, Vector3 restDirection,
            Quaternion restRotation, float angularRadiusRad, float lightTemperatureKelvin,
            out CelestialSpeedPose pose)
        {
            // This public overload passes no frame, so the tint comes from the disk's own colour
            // multipliers.
            return TryResolve(context, (BraraRoFrame)null, restDirection, restRotation, angularRadiusRad,
                lightTemperatureKelvin, out pose);
        }

        private static bool TryResolve(RelativisticViewContext context, BraraRoFrame frame,
            Vector3 restDirection, Quaternion restRotation, float angularRadiusRad,
            float lightTemperatureKelvin, out CelestialSpeedPose pose)
        {
            pose = default(CelestialSpeedPose);

            // Beta exactly zero counts as rest.
            if (context == null || context.Beta == 0d)
            {
                return false;
            }

            // Rejects a non-finite or zero-length direction and a radius that is NaN, infinite or
            // not positive.
            if (!IsFinite(restDirection) || restDirection.sqrMagnitude <= Mathf.Epsilon ||
                float.IsNaN(angularRadiusRad) || float.IsInfinity(angularRadiusRad) || !(angularRadiusRad > 0f))
            {
                return false;
            }

            Vector3 forward = restDirection.normalized;
            // The up axis is taken from the rest rotation, so the pole orientation carries into
            // the moving pose.
            Vector3 planetUp = restRotation * Vector3.up;
            var restCenter = RestSpaceDirection.Create(forward.x, forward.y, forward.z);
            var restUp = RestSpaceDirection.Create(planetUp.x, planetUp.y, planetUp.z);
            // With a frame, only the geometry is transformed, and the tint comes from
            // frame.ColorMultiplier at the centre Doppler value.
            ApparentCelestialDisk disk = frame == null
                ? CelestialDiskRelativity.Transform(context, restCenter, restUp, angularRadiusRad, lightTemperatureKelvin)
                : CelestialDiskRelativity.TransformGeometry(context, restCenter, restUp, angularRadiusRad);
            var center = new Vector3((float)disk.Center.X, (float)disk.Center.Y, (float)disk.Center.Z);
            var up = new Vector3((float)disk.Up.X, (float)disk.Up.Y, (float)disk.Up.Z);

            pose.Direction = center;
            // Same LookRotation convention (forward = centre, up = disk up) as the rest rotation
            // it replaces.
            pose.Rotation = Quaternion.LookRotation(center, up);
            pose.AngularRadiusRad = (float)disk.AngularRadiusRad;
            pose.Tint = frame == null
                ? new Vector4((float)disk.ColorMultiplierR, (float)disk.ColorMultiplierG,
                    (float)disk.ColorMultiplierB, 1f)
                : (Vector4)frame.ColorMultiplier(disk.CenterDoppler.Value, lightTemperatureKelvin);
            pose.CenterDoppler = (float)disk.CenterDoppler.Value;
            return true;
        }

        /// <summary>
        /// Источник сцены фиксирует контекст и опорные оси не реже одного раза в кадр. Без источника
        /// (редакторный/статический случай) поза остаётся покоевой.
        /// </summary>
        public static bool TryResolveForView(ICelestialViewContextSource source, Vector3 restDirection,
            Quaternion restRotation, float angularRadiusRad, float lightTemperatureKelvin,
            out CelestialSpeedPose pose)
        {
            var speedSource = source as BraraRoViewContextSource;
            var frame = speedSource == null ? null : speedSource.Frame;
            // A frame that is not moving yields a null context, so TryResolve returns false.
            RelativisticViewContext context = frame == null ? (source == null ? null : source.CurrentViewContext)
                : (frame.IsMoving ? frame.Context : null);
            return TryResolve(context, frame, restDirection, restRotation, angularRadiusRad, lightTemperatureKelvin, out pose);
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
