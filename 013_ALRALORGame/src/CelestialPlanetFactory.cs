using System;
using UnityEngine;

namespace ALRALOR.Game
{
    public enum CelestialPlanetQuality
    {
        Low,
        High,
    }

    /// <summary>
    /// Serialized ring data; radii are in metres and the normal is in world space.
    /// </summary>
    [Serializable]
    public struct CelestialPlanetRing
    {
        /// <summary>Радиус рисуемого внутреннего ребра кольца (м) — серверный inner_radius_m.</summary>
        public float InnerRadius;

        /// <summary>Радиус рисуемого внешнего ребра кольца (м) — серверный outer_radius_m.</summary>
        public float OuterRadius;

        /// <summary>Нормаль плоскости кольца (мировая); генератор ставит её равной оси планеты.</summary>
        [Tooltip("Нормаль плоскости кольца (мировая); генератор ставит её равной оси планеты.")]
        public Vector3 Normal;

        /// <summary>Непрозрачность кольца, 0…1.</summary>
        [Tooltip("Непрозрачность кольца, 0…1.")]
        public float Opacity;

        /// <summary>Профиль плотности v4: 0 Sparse … 3 Dense.</summary>
        [Tooltip("Профиль плотности v4: 0 Sparse … 3 Dense.")]
        public float DensityProfile;

        /// <summary>Профиль материала v4: 0 DustIce … 3 CarbonDust.</summary>
        [Tooltip("Профиль материала v4: 0 DustIce … 3 CarbonDust.")]
        public float MaterialProfile;

        /// <summary>Плотность заполнения зон.</summary>
        public float ZoneDensity;

        /// <summary>Цвет частиц кольца с альфой — значение для Material.SetColor (как v4).</summary>
        [Tooltip("Цвет частиц с альфой — значение для Material.SetColor (как v4).")]
        public Color Color;

        /// <summary>Число разрывов.</summary>
        public int GapCount;

        /// <summary>Центры разрывов v4.</summary>
        public Vector4 GapCenters;

        /// <summary>Полуширины разрывов v4.</summary>
        public Vector4 GapWidths;
    }

    /// <summary>Pose and colour for one closed brararo bundle entry.</summary>
    public struct CelestialSpeedPose
    {
        /// <summary>World-space direction of the entry in the source bundle.</summary>
        public Vector3 Direction;

        /// <summary>Source-to-body orthonormal basis.</summary>
        public Quaternion Rotation;

        /// <summary>
        /// Angular radius in radians.
        /// </summary>
        public float AngularRadiusRad;

        /// <summary>Linear RGB tint.</summary>
        public Vector4 Tint;

        /// <summary>Centre-derived Doppler ratio retained for diagnostics.</summary>
        public float CenterDoppler;
    }

    /// <summary>The close true-disk lighting role of a persisted star material.</summary>
    public enum CelestialStarKind
    {
        MainSequence,
        Giant,
    }

    /// <summary>Which authored surface a star quad may bind.</summary>
    public enum CelestialStarSurfaceMode
    {
        None,
        Map,
        Procedural,
    }

    /// <summary>Remembers the first requested leave of an exit episode.</summary>
    public struct GatePlainSkyExitState
    {
        /// <summary>
        /// Episode identifies the exit episode; Notified marks that the first leave was already
        /// reported.
        /// </summary>
        public int Episode;
        public bool Notified;
    }
}
