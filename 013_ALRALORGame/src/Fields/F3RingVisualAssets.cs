/*
 * Holds the ring's shaders and textures as one asset. Load fetches it from Resources and checks
 * that each resource is present, that the gas and glow shaders are supported, and that the shaders
 * have the expected names, throwing InvalidOperationException on any failure.
 */
using System;
using UnityEngine;
namespace ALRALOR.Game.Fields
{
    /// <summary>Production resources for the visible plasma-river ring.</summary>
    public sealed class F3RingVisualAssets : ScriptableObject
    {
        [SerializeField] Shader body;
        [SerializeField] Shader glow;
        [SerializeField] Shader eruptions;
        [SerializeField] Shader halo;
        [SerializeField] Texture2D fireSource;
        [SerializeField] Texture2D noise;
        /// <summary>
        /// Gas, Depth and Composite expose the same serialized shaders as Body, Eruptions and Halo,
        /// so Load's name checks cover the shaders the ring renderer receives.
        /// </summary>
        public Shader Glow => glow;
        public Shader Gas => body;
        public Shader Depth => eruptions;
        public Shader Composite => halo;
        public Texture2D Noise => noise;
        public Shader Body => body;
        public Shader Eruptions => eruptions;
        public Shader Halo => halo;
        public Texture2D FireSource => fireSource;
        public static F3RingVisualAssets Load()
        {
            var value = Resources.Load<F3RingVisualAssets>("F3RingVisualAssets");
            if (value == null || value.body == null || value.eruptions == null
                || value.halo == null || value.fireSource == null || value.noise == null)
                throw new InvalidOperationException("[F3RingPresentation] Не найдены production-ресурсы огненной реки");
            ValidateGas(value.Gas, value.FireSource);
            if (value.glow == null || !value.glow.isSupported ||
                value.glow.name != "U2/Fields/RiverD/SoftGlow")
                throw new InvalidOperationException("[RiverD] Обязательное мягкое сияние недоступно");
            if (value.Depth.name != "U2/F3Bench/D/Depth" || value.Composite.name != "U2/F3Bench/D/Composite")
                throw new InvalidOperationException("[RiverD] Неверные служебные шейдеры");
            return value;
        }
        /// <summary>
        /// Requires a gas shader that is supported on the current GPU and has the exact expected
        /// name, plus a main texture.
        /// </summary>
        public static void ValidateGas(Shader gas, Texture2D main)
        {
            if (gas == null || !gas.isSupported || gas.name != "U2/F3Bench/D/Gas" ||
                main == null) throw new InvalidOperationException("[RiverD] Gas или текстура недоступны: FAIL видимости");
        }
    }
}
