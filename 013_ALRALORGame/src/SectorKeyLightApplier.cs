/*
 * Turns a sector's light data, given in linear colours, into scene state: the rotation, colour,
 * intensity and shadow strength of one directional light, the three-colour ambient in
 * RenderSettings, the weight of a grading Volume and two global shader values for a shadow fill.
 * TryCompute validates and converts the data without side effects, ApplyTo writes it to the light
 * and the scene, and Apply adds the Volume weight on top. While enabled, the component follows a
 * sky controller and reapplies whenever that controller reports an established set.
 * TryBeginOverride snapshots the current state first, so EndOverride can put it back through
 * Restore.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game
{
    /// <summary>
    /// Переводит данные сектора (линейные цвета) в настройки сцены: ключевой свет, трёхцветный
    /// ambient, вес тёплой цветокоррекции и подсветку теней.
    ///
    /// Цель и контроллер неба — SerializeField; в режиме правки их назначает
    /// <see cref="ConfigureForEditor(Light, Volume, SectorSkyboxController)"/>. Установленный набор
    /// контроллера применяется при включении и по событию
    /// <see cref="SectorSkyboxController.EstablishedSetApplied"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SectorKeyLightApplier : MonoBehaviour
    {
        // Почти вертикальное направление света: для LookRotation берётся другой up-вектор.
        private const float VerticalDotThreshold = 0.999f;

        [Tooltip("Основной directional light сцены (Orange Sun Directional Light в Sandbox_MVP0).")]
        [SerializeField] private Light keyLight;

        [Tooltip("Объём тёплой цветокоррекции сцены (профиль Volume_WarmHorizon). Вес — из данных" +
                 " сектора. null — цветокоррекция не управляется.")]
        [SerializeField] private Volume gradingVolume;

        [Tooltip("Контроллер неба — источник установленного набора сектора. null — свет применяют" +
                 " вручную.")]
        [SerializeField] private SectorSkyboxController skyboxController;

        /// <summary>
        /// Stops the handler from being added twice if OnEnable runs again before OnDisable, and
        /// tells OnDisable whether there is a handler to remove.
        /// </summary>
        private bool subscribed;

        public Light KeyLight => keyLight;

        public Volume GradingVolume => gradingVolume;

        private void OnEnable()
        {
            if (skyboxController != null && !subscribed)
            {
                skyboxController.EstablishedSetApplied += OnEstablishedSetApplied;
                subscribed = true;
            }

            // Уже установленный набор применяется сразу, не дожидаясь события.
            if (skyboxController != null && skyboxController.EstablishedSet != null)
            {
                OnEstablishedSetApplied(skyboxController.EstablishedSet);
            }
        }

        private void OnDisable()
        {
            // Nothing was subscribed, or the controller reference is gone, so there is no handler
            // to remove.
            if (!subscribed || skyboxController == null)
            {
                return;
            }

            skyboxController.EstablishedSetApplied -= OnEstablishedSetApplied;
            subscribed = false;
        }

        /// <summary>
        /// A set without objects is ignored without a warning. Only data that fails validation in
        /// Apply produces one, and in that case the light, ambient and Volume are left as they
        /// were.
        /// </summary>
        private void OnEstablishedSetApplied(SectorSkySet set)
        {
            if (set == null || set.Objects == null)
            {
                return;
            }

            SectorKeyLightData light = set.Objects.Light;
            if (!Apply(in light))
            {
                Debug.LogWarning(
                    $"[SectorKeyLightApplier] данные света сектора {set.SectorId} не применены — "
                    + "свет остаётся прежним.",
                    this);
            }
        }

        /// <summary>Применяет данные к ключевому свету и цветокоррекции этого компонента.</summary>
        public bool Apply(in SectorKeyLightData data)
        {
            // ApplyTo validates everything before it writes anything. A false return here
            // therefore means nothing in the scene changed, and the Volume weight is skipped as
            // well.
            if (!ApplyTo(keyLight, in data))
            {
                return false;
            }

            if (gradingVolume != null)
            {
                // The weight is clamped to 0..1 here rather than in TryCompute, so a weight of 1.7
                // becomes 1 and -0.2 becomes 0.
                gradingVolume.weight = Mathf.Clamp01(data.ColorGradingWeight);
            }

            return true;
        }

        /// <summary>
        /// Сохраняет состояние сцены и применяет данные сектора; состояние возвращает
        /// <see cref="EndOverride"/>. Возвращает <c>false</c> без изменений, если ключевой свет не
        /// назначен или данные неприменимы.
        /// </summary>
        public bool TryBeginOverride(in SectorKeyLightData data, out SectorLightState saved)
        {
            saved = default;
            // The data is checked before the snapshot is taken, so on failure saved stays default
            // and nothing in the scene is touched.
            if (keyLight == null || !TryCompute(in data, out _))
            {
                return false;
            }

            // The snapshot is taken before Apply, so it holds the scene as it was. After the check
            // above, Apply cannot fail, because the light is assigned and the same data already
            // passed TryCompute.
            saved = new SectorLightState(keyLight, gradingVolume);
            return Apply(in data);
        }

        /// <summary>Возвращает сохранённое состояние света и цветокоррекции.</summary>
        public void EndOverride(in SectorLightState saved)
        {
            // Restores through this component's current light and Volume fields, so the values go
            // to whatever objects are assigned at the moment of the call.
            Restore(keyLight, gradingVolume, in saved);
        }

        /// <summary>Назначает ключевой свет в режиме правки.</summary>
        public void ConfigureForEditor(Light light)
        {
            // Only the light changes; the Volume and the sky controller keep whatever was assigned
            // before.
            keyLight = light;
        }

        /// <summary>Назначает ключевой свет, объём цветокоррекции и контроллер неба в режиме правки.</summary>
        public void ConfigureForEditor(Light light, Volume volume, SectorSkyboxController controller)
        {
            // Assigning a controller here does not subscribe to it, because subscription happens
            // only in OnEnable.
            keyLight = light;
            gradingVolume = volume;
            skyboxController = controller;
        }

        /// <summary>Возвращает прежний свет и цветокоррекцию (snapshot-восстановление).</summary>
        public static void Restore(Light light, Volume volume, in SectorLightState saved)
        {
            // A missing light skips only the light fields; ambient and shadow fill are restored
            // regardless.
            if (light != null)
            {
                light.transform.rotation = saved.Rotation;
                light.useColorTemperature = saved.UseColorTemperature;
                light.color = saved.Color;
                light.intensity = saved.Intensity;
                light.shadowStrength = saved.ShadowStrength;
            }

            RenderSettings.ambientMode = saved.AmbientMode;
            RenderSettings.ambientSkyColor = saved.AmbientSky;
            RenderSettings.ambientEquatorColor = saved.AmbientEquator;
            RenderSettings.ambientGroundColor = saved.AmbientGround;
            RenderSettings.ambientIntensity = saved.AmbientIntensity;

            // The Volume weight is written back only when the snapshot recorded a Volume, so a
            // Volume with no recorded weight keeps its current one.
            if (volume != null && saved.HasVolume)
            {
                volume.weight = saved.VolumeWeight;
            }

            // Both the fill colour and the on flag are put back, including a colour that
            // ClearShadowFill left in place.
            Shader.SetGlobalVector(ShadowFillId, saved.ShadowFill);
            Shader.SetGlobalFloat(ShadowFillOnId, saved.ShadowFillOn);
        }

        /// <summary>
        /// Публикует глобальную подсветку затенённой стороны из данных сектора; без неё в данных —
        /// выключает подсветку.
        /// </summary>
        public static void ApplyShadowFill(in SectorKeyLightData data)
        {
            // Negative channels become 0 and the w component is fixed at 1. For example, a fill of
            // (-0.1, 0.2, 0.3) is published as (0, 0.2, 0.3, 1), and then the flag is set to 1.
            if (data.HasShadowFill)
            {
                Color fill = NonNegative(data.ShadowFillLinear);
                Shader.SetGlobalVector(ShadowFillId, new Vector4(fill.r, fill.g, fill.b, 1f));
                Shader.SetGlobalFloat(ShadowFillOnId, 1f);
            }
            else
            {
                ClearShadowFill();
            }
        }

        /// <summary>Снимает действие глобальной подсветки тени — мягчитель выключен.</summary>
        public static void ClearShadowFill()
        {
            // Only the flag is reset to 0; the last fill colour stays in the global vector.
            Shader.SetGlobalFloat(ShadowFillOnId, 0f);
        }

        /// <summary>
        /// Применяет данные к ключевому свету и трёхцветному ambient сцены, затем к подсветке теней.
        /// </summary>
        public static bool ApplyTo(Light light, in SectorKeyLightData data)
        {
            // Validation happens before any write, so invalid data or a null light leaves the
            // scene untouched.
            if (light == null || !TryCompute(in data, out SectorKeyLightParameters parameters))
            {
                return false;
            }

            light.transform.rotation = parameters.LightRotation;
            // Colour temperature is turned off so that the computed colour alone sets the tint;
            // Restore brings back the previous setting.
            light.useColorTemperature = false;
            light.color = parameters.LightColor;
            light.intensity = parameters.Intensity;
            light.shadowStrength = parameters.ShadowStrength;

            // Trilight ambient is always set, even for data from a flat source, which simply
            // arrives as three equal colours.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = parameters.AmbientSky;
            RenderSettings.ambientEquatorColor = parameters.AmbientEquator;
            RenderSettings.ambientGroundColor = parameters.AmbientGround;
            // Ambient intensity is fixed at 1, so the ambient colours carry all of the brightness.
            RenderSettings.ambientIntensity = 1f;

            // Shadow fill is published last, after the light and ambient writes, and follows the
            // data's HasShadowFill flag.
            ApplyShadowFill(in data);
            return true;
        }

        /// <summary>Вычисляет параметры без побочных эффектов — для применения и проверки.</summary>
        public static bool TryCompute(in SectorKeyLightData data, out SectorKeyLightParameters parameters)
        {
            parameters = default;

            Vector3 starDirection = data.StarDirection;
            // Every number is checked for NaN and infinity, and a zero-length direction is
            // rejected because it cannot be normalized. Negative key intensity is refused, while
            // shadow strength is only clamped further down. Colour alpha is not checked.
            if (!IsFinite(starDirection) || starDirection.sqrMagnitude <= Mathf.Epsilon
                || !IsFinite(data.KeyColorLinear) || !IsFinite(data.KeyIntensity) || data.KeyIntensity < 0f
                || !IsFinite(data.AmbientSkyLinear) || !IsFinite(data.AmbientEquatorLinear)
                || !IsFinite(data.AmbientGroundLinear) || !IsFinite(data.ShadowStrength)
                || !IsFinite(data.ColorGradingWeight)
                || (data.HasShadowFill && !IsFinite(data.ShadowFillLinear)))
            {
                return false;
            }

            starDirection.Normalize();
            // The star direction points toward the star and light travels away from it, so the
            // light faces along the negated vector.
            Vector3 lightDirection = -starDirection;
            // When the light points almost straight up or down (absolute dot with world up above
            // 0.999), world up is nearly parallel to the look direction and would make
            // LookRotation degenerate, so world forward serves as the up hint instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(lightDirection, Vector3.up)) > VerticalDotThreshold
                ? Vector3.forward
                : Vector3.up;

            // Яркость выше единицы по каналу переносится в интенсивность; оттенок не меняется.
            Color linear = NonNegative(data.KeyColorLinear);
            float intensity = data.KeyIntensity;
            // Example: a key colour of (2, 1, 0.5) with intensity 1.5 has a peak of 2, so it
            // becomes colour (1, 0.5, 0.25) with intensity 3. Colours whose channels are all at
            // most 1 pass through unchanged.
            float keyPeak = Mathf.Max(linear.r, Mathf.Max(linear.g, linear.b));
            if (keyPeak > 1f)
            {
                linear = new Color(linear.r / keyPeak, linear.g / keyPeak, linear.b / keyPeak, 1f);
                intensity *= keyPeak;
            }

            // Colours are made opaque and converted with Color.gamma only here, after the peak
            // scaling, so the scaling above works on linear values.
            parameters = new SectorKeyLightParameters(
                Quaternion.LookRotation(lightDirection, up),
                Opaque(linear).gamma,
                intensity,
                Opaque(NonNegative(data.AmbientSkyLinear)).gamma,
                Opaque(NonNegative(data.AmbientEquatorLinear)).gamma,
                Opaque(NonNegative(data.AmbientGroundLinear)).gamma,
                Mathf.Clamp01(data.ShadowStrength));
            return true;
        }

        // Линейные цвета ≥ 0; защита от отрицательного входа.
        private static Color NonNegative(Color c)
        {
            // Alpha is kept as given, since Opaque sets it to 1 before any colour is used.
            return new Color(Mathf.Max(0f, c.r), Mathf.Max(0f, c.g), Mathf.Max(0f, c.b), c.a);
        }

        // Альфа цвета не используется — всегда 1.
        private static Color Opaque(Color c)
        {
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// The property IDs are looked up once and shared by ApplyShadowFill, ClearShadowFill and
        /// Restore, so all three write the same two globals.
        /// </summary>
        public static readonly int ShadowFillId = Shader.PropertyToID("_U2SectorShadowFill");
        public static readonly int ShadowFillOnId = Shader.PropertyToID("_U2SectorShadowFillOn");

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        /// <summary>
        /// Only the red, green and blue channels are tested; alpha is ignored.
        /// </summary>
        private static bool IsFinite(Color c)
        {
            return IsFinite(c.r) && IsFinite(c.g) && IsFinite(c.b);
        }

        /// <summary>
        /// Runs the same subscribe-and-apply path as OnEnable, so code inside the assembly can
        /// drive it directly.
        /// </summary>
        internal void Internal_EnableForTests()
        {
            OnEnable();
        }

        internal void Internal_DisableForTests()
        {
            OnDisable();
        }
    }

    /// <summary>
    /// Параметры ключевого света и ambient, рассчитанные из линейных цветов сектора. Цвета — в
    /// sRGB (gamma), как их принимают Light.color и RenderSettings.ambient*.
    /// </summary>
    public readonly struct SectorKeyLightParameters
    {
        /// <summary>
        /// Rotation whose forward axis points along the negated star direction.
        /// </summary>
        public readonly Quaternion LightRotation;
        public readonly Color LightColor;
        public readonly float Intensity;
        public readonly Color AmbientSky;
        public readonly Color AmbientEquator;
        public readonly Color AmbientGround;
        public readonly float ShadowStrength;

        public SectorKeyLightParameters(Quaternion lightRotation, Color lightColor, float intensity, Color ambientSky,
            Color ambientEquator, Color ambientGround, float shadowStrength)
        {
            LightRotation = lightRotation;
            LightColor = lightColor;
            Intensity = intensity;
            AmbientSky = ambientSky;
            AmbientEquator = ambientEquator;
            AmbientGround = ambientGround;
            ShadowStrength = shadowStrength;
        }
    }
}
