/*
 * Two empty components mark the controls hint and the old gate panel; the compass and speedometer
 * each frame read the prediction engine's visual state, once an engine is set and initialized, and
 * print heading or speed as text.
 */
using ALRALOR.Physics.Prediction;
using TMPro;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>Сворачиваемая подсказка управления «CONTROLS» под канвой раскладки; карточка объекта прячет её.</summary>
    [DisallowMultipleComponent]
    public sealed class ControlHintsPanel : MonoBehaviour
    {
    }

    /// <summary>Старая панель гейта; карточка объекта выключает её.</summary>
    [DisallowMultipleComponent]
    public sealed class GateInteractionPanelController : MonoBehaviour
    {
    }

    /// <summary>Компас HUD v2: курс носа из движка предсказания.</summary>
    [DisallowMultipleComponent]
    public sealed class CompassPanel : MonoBehaviour
    {
        [SerializeField] private TMP_Text headingText;
        private PredictionEngine predictionEngine;

        public void SetPredictionEngine(PredictionEngine engine) => predictionEngine = engine;

        private void Update()
        {
            // Until SetPredictionEngine supplies an initialized engine, the text keeps whatever it
            // last showed.
            if (headingText == null || predictionEngine == null || !predictionEngine.IsInitialized) return;
            // Rotation is in radians; Repeat wraps degrees into [0, 360), so -0.5 rad, about
            // -28.6°, becomes 331.4°.
            float degrees = Mathf.Repeat(predictionEngine.GetVisualState().Rotation * Mathf.Rad2Deg, 360f);
            // Whole degrees padded to three digits: 7.4 shows as 007.
            headingText.text = Mathf.RoundToInt(degrees).ToString("000");
        }
    }

    /// <summary>Спидометр HUD v2: модуль скорости из движка предсказания.</summary>
    [DisallowMultipleComponent]
    public sealed class CadillacSpeedometer : MonoBehaviour
    {
        [SerializeField] private TMP_Text speedText;
        private PredictionEngine predictionEngine;

        public void SetPredictionEngine(PredictionEngine engine) => predictionEngine = engine;

        private void Update()
        {
            if (speedText == null || predictionEngine == null || !predictionEngine.IsInitialized) return;
            // The invariant format "0" rounds to whole units, e.g. 12.6 shows 13.
            speedText.text = predictionEngine.GetVisualState().Velocity.magnitude.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
