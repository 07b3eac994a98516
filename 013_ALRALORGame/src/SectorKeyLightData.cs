using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>Данные ключевого света сектора.</summary>
    [Serializable]
    public struct SectorKeyLightData
    {
        /// <summary>Мировое направление ОТ сцены НА главное светило — то же, что у CelestialStarRig.</summary>
        [Tooltip("Мировое направление ОТ сцены НА главное светило — то же, что у CelestialStarRig.")]
        public Vector3 StarDirection;

        /// <summary>Цвет основного света, линейный RGB (цвет светила из данных, Color Night delta §4.3).</summary>
        [Tooltip("Цвет основного света, линейный RGB (цвет светила из данных, Color Night delta §4.3).")]
        public Color KeyColorLinear;

        /// <summary>Интенсивность основного света (единицы Light.intensity).</summary>
        [Tooltip("Интенсивность основного света (единицы Light.intensity).")]
        public float KeyIntensity;

        /// <summary>Ambient сверху, линейный RGB.</summary>
        [Tooltip("Ambient сверху, линейный RGB.")]
        public Color AmbientSkyLinear;

        /// <summary>Ambient по горизонту, линейный RGB.</summary>
        [Tooltip("Ambient по горизонту, линейный RGB.")]
        public Color AmbientEquatorLinear;

        /// <summary>Ambient снизу, линейный RGB.</summary>
        [Tooltip("Ambient снизу, линейный RGB.")]
        public Color AmbientGroundLinear;

        /// <summary>Сила тени основного света, 0…1.</summary>
        [Tooltip("Сила тени основного света, 0…1.")]
        public float ShadowStrength;

        /// <summary>Вес тёплой цветокоррекции сцены (Volume_WarmHorizon), 0…1: 1 — как сейчас,
        /// 0 — выключена (Северный: «сохраняем голубой»).</summary>
        [Tooltip("Вес тёплой цветокоррекции сцены (Volume_WarmHorizon), 0…1: 1 — как сейчас, 0 — выключена (Северный: «сохраняем голубой»).")]
        public float ColorGradingWeight;

        /// <summary>Есть ли тень сектора (light.shadowFill). Нет — у кораблей прежняя нарисованная тень.</summary>
        [Tooltip("Есть ли тень сектора (light.shadowFill). Нет — у кораблей прежняя нарисованная тень.")]
        public bool HasShadowFill;

        /// <summary>Тень сектора, линейный RGB: цвет теневой стороны кораблей в оттенке ночи сектора (вместо нарисованной тени шейдера; Color Night delta §5.1, освещённая к тени 2:1…3:1).</summary>
        [Tooltip("Тень сектора, линейный RGB: цвет теневой стороны кораблей в оттенке ночи сектора (вместо нарисованной тени шейдера; Color Night delta §5.1, освещённая к тени 2:1…3:1).")]
        public Color ShadowFillLinear;
    }
}
