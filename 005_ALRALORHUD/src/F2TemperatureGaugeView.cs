/*
 * Draws a temperature scale with cold, working and hot zones and a marker for the current
 * temperature. It has two paths: static Render builds the scale from UI Toolkit elements under a
 * given VisualElement, and instance Show builds a uGUI strip of Images under a TMP text. Both take
 * zone boundaries from model.Position of WorkLow and WorkHigh and the marker from model.Marker as
 * fractions of the width. Both skip the scale when the model is unknown or lacks a common work
 * range. NumericColor picks the readout colour, which Show applies to the text, and palette
 * colours come from the HudPalette asset in Resources.
 */
using TMPro;
using ALRALOR.Network.F2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Image = UnityEngine.UI.Image;

namespace ALRALOR.HUD;

public sealed class F2TemperatureGaugeView : MonoBehaviour
{
    /// <summary>
    /// Returns Cold below WorkLow or Hot above WorkHigh, but only when the temperature is known and
    /// a common work range exists; a value exactly on a bound, and every other case, uses the
    /// palette's Text colour.
    /// </summary>
    public static Color NumericColor(F2TemperatureGaugeModel model)
    {
        if (model != null && model.Known && model.HasTemperature && model.CommonWorkRange)
        {
            if (model.TemperatureK < model.WorkLow) return Cold;
            if (model.TemperatureK > model.WorkHigh) return Hot;
        }
        return Resources.Load<ALRALOR.HUD.HudPalette>("HudPalette").Text;
    }

    internal static readonly Color Cold = new Color32(92, 145, 181, 255);
    internal static readonly Color Hot = new Color32(189, 98, 89, 255);

    public static void Render(VisualElement root, F2TemperatureGaugeModel model)
    {
        // Clearing first makes repeated calls replace the previous zones instead of stacking them.
        root.Clear();
        if (model == null || !model.Known || !model.CommonWorkRange) return;
        void Add(double a, double b, Color color)
        {
            var zone = new VisualElement { pickingMode = PickingMode.Ignore };
            zone.style.position = Position.Absolute;
            // Example: WorkLow at 0.25 and WorkHigh at 0.75 give zones spanning 0–25%, 25–75% and
            // 75–100%.
            zone.style.left = Length.Percent((float)a * 100f);
            zone.style.width = Length.Percent((float)(b - a) * 100f);
            zone.style.height = Length.Percent(100f);
            zone.style.backgroundColor = color;
            root.Add(zone);
        }
        Add(0, model.Position(model.WorkLow), Cold);
        Add(model.Position(model.WorkLow), model.Position(model.WorkHigh), Resources.Load<ALRALOR.HUD.HudPalette>("HudPalette").Amber);
        Add(model.Position(model.WorkHigh), 1, Hot);
        if (!model.HasTemperature) return;
        var marker = new VisualElement { name = "TemperatureMarker", pickingMode = PickingMode.Ignore };
        marker.style.position = Position.Absolute;
        marker.style.height = Length.Percent(100f);
        marker.style.width = 4f;
        marker.style.backgroundColor = Resources.Load<ALRALOR.HUD.HudPalette>("HudPalette").Outline;
        var core = new VisualElement { name = "WhiteCore", pickingMode = PickingMode.Ignore };
        core.style.position = Position.Absolute;
        core.style.left = core.style.right = core.style.top = core.style.bottom = 1f;
        core.style.backgroundColor = Color.white;
        marker.Add(core);
        root.Add(marker);
        // Place needs root.contentRect, which has no size until layout, so it runs again each time
        // the marker's geometry changes; the direct call below covers a root that is already laid
        // out.
        marker.RegisterCallback<GeometryChangedEvent>(_ => Place(), TrickleDown.NoTrickleDown);
        Place();
        void Place()
        {
            var width = root.contentRect.width;
            // Centres the 4-pixel marker on Marker × width and keeps it inside. With width 200,
            // Marker 0.5 gives left 98, Marker 0 gives -2 clamped to 0, and Marker 1 gives 198
            // clamped to 196.
            marker.style.left = Mathf.Clamp((float)model.Marker * width - 2f, 0, Mathf.Max(0, width - 4));
        }
    }

    /// <summary>
    /// These serialized colours are used only by Show; Render uses Cold, Hot and the palette's
    /// Amber instead.
    /// </summary>
    [SerializeField] private Color cold = new(0.2f, .5f, .9f), work = new(.9f, .66f, .2f), hot = new(.82f, .23f, .17f);
    /// <summary>
    /// zones holds five Images: entries 0–2 are the three bands, entry 3 is the marker's outline
    /// square and entry 4 is its white core.
    /// </summary>
    private RectTransform root; private Image[] zones;
    public void Hide()
    {
        if (root != null) root.gameObject.SetActive(false);
    }
    public void Show(F2TemperatureGaugeModel model, TMP_Text text)
    {
        // The strip is built once, on the first Show, stretched across the top of the text and 4
        // pixels tall; later calls reuse it, and Hide before any Show does nothing.
        if (root == null)
        {
            root = new GameObject("TemperatureScale", typeof(RectTransform)).transform as RectTransform;
            root.SetParent(text.transform, false); root.anchorMin = new Vector2(0, 1); root.anchorMax = new Vector2(1, 1);
            root.pivot = new Vector2(0, 1); root.sizeDelta = new Vector2(0, 4); zones = new Image[5];
            for (var i = 0; i < 5; i++) { var go = new GameObject("Zone" + i, typeof(RectTransform), typeof(Image)); go.transform.SetParent(root, false); zones[i] = go.GetComponent<Image>(); zones[i].raycastTarget = false; }
        }
        // Each call moves the strip 3 pixels below the text's preferred height, so it follows text
        // that changes height.
        root.anchoredPosition = new Vector2(0, -text.preferredHeight - 3);
        root.gameObject.SetActive(model.Known && model.CommonWorkRange);
        Place(zones[0], 0, (float)model.Position(model.WorkLow), cold);
        Place(zones[1], (float)model.Position(model.WorkLow), (float)model.Position(model.WorkHigh), work);
        Place(zones[2], (float)model.Position(model.WorkHigh), 1, hot);
        text.color = NumericColor(model);
        // Uses the same clamp as Render's marker, but reads root.rect.width at call time.
        var x = Mathf.Clamp((float)model.Marker * root.rect.width - 2, 0, Mathf.Max(0, root.rect.width - 4));
        for (var i = 3; i < 5; i++)
        {
            var rt = zones[i].rectTransform; rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            // Image 3 is 4×4 at (x, 0), and image 4 is 2×2 offset by (1, 1), leaving a 1-pixel
            // outline around a white core, like Render's inset of 1.
            rt.anchoredPosition = new Vector2(x + (i == 4 ? 1 : 0), i == 4 ? 1 : 0);
            rt.sizeDelta = i == 4 ? new Vector2(2, 2) : new Vector2(4, 4);
            zones[i].color = i == 4 ? Color.white : Resources.Load<ALRALOR.HUD.HudPalette>("HudPalette").Outline;
            zones[i].gameObject.SetActive(model.HasTemperature);
        }
    }
    /// <summary>
    /// Stretches the image between horizontal anchors start and end over the full height; zero
    /// offsets make its size come only from the anchors.
    /// </summary>
    private static void Place(Image image, float start, float end, Color color)
    {
        image.color = color; var rt = image.rectTransform;
        rt.anchorMin = new Vector2(start, 0); rt.anchorMax = new Vector2(end, 1);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}
