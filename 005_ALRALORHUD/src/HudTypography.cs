/*
 * Holds the HUD fonts in a ScriptableObject loaded from Resources and restyles an already built
 * HUD hierarchy. Apply first creates the Menu and ShipButton top buttons. It then gets the font
 * through LoadMono, which builds the regular and bold runtime assets once and links the bold
 * weight and the CJK fallback. Next it walks every TMP_Text under root to set font, size, weight
 * and colour from the text's zone and name, recolours the compass and radar pieces, and gives each
 * zone panel and bottom-bar mini plate the rounded sprite from PanelSprite plus a border child.
 * The font assets and the sprite are cached, so repeat calls reuse them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    // HUD 2.1: единая типографика (DejaVu Sans + CJK-fallback), скруглённые подложки
    // панелей и мини-плашек нижней статус-панели, верхние кнопки.
    [CreateAssetMenu(fileName = "HudTypography", menuName = "U2/HUD/HUD Typography", order = 0)]
    public sealed class HudTypography : ScriptableObject
    {
        /// <summary>
        /// Name passed to Resources.Load, so the asset must sit in a Resources folder under exactly
        /// this name.
        /// </summary>
        public const string ResourceName = "HudTypography";

        [SerializeField] Font regular;
        [SerializeField] Font bold;
        [SerializeField] TMP_FontAsset cjk;
        /// <summary>
        /// Runtime font assets built lazily by Mono from the two Font fields; they are not
        /// serialized.
        /// </summary>
        TMP_FontAsset regularAsset;
        TMP_FontAsset boldAsset;
        /// <summary>
        /// Static, so it is shared by every instance and built once by PanelSprite.
        /// </summary>
        static Sprite panelSprite;

        public Font Regular => regular;

        public TMP_FontAsset Mono
        {
            get
            {
                // Once built, the same asset is returned on every call; the bold asset is reached
                // only through the weight table.
                if (regularAsset != null)
                    return regularAsset;
                // Both faces are required; if either is missing nothing is built, and the null
                // makes LoadMono log an error.
                if (regular == null || bold == null)
                    return null;

                regularAsset = TMP_FontAsset.CreateFontAsset(regular);
                boldAsset = TMP_FontAsset.CreateFontAsset(bold);
                regularAsset.name = "HUD DejaVu Sans";
                boldAsset.name = "HUD DejaVu Sans Bold";
                // DontSave keeps these generated assets out of saved scenes and assets.
                regularAsset.hideFlags = boldAsset.hideFlags = HideFlags.DontSave;
                // Lets each dynamic atlas grow into extra textures when the glyphs fill the first
                // one.
                regularAsset.isMultiAtlasTexturesEnabled = boldAsset.isMultiAtlasTexturesEnabled = true;
                // Index 7 of the weight table is the 700 weight, so bold-styled text uses the real
                // bold face rather than a synthesized one.
                regularAsset.fontWeightTable[7].regularTypeface = boldAsset;
                // Both faces fall back to the same CJK asset for glyphs they lack; without it the
                // fallback tables are left untouched.
                if (cjk != null)
                {
                    regularAsset.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>
                        { cjk };
                    boldAsset.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>
                        { cjk };
                }
                return regularAsset;
            }
        }

        /// <summary>
        /// context is only used by Debug.LogError so the console entry points at that object;
        /// returns null when the asset or either face is missing.
        /// </summary>
        public static TMP_FontAsset LoadMono(Object context = null)
        {
            HudTypography asset = Resources.Load<HudTypography>(ResourceName);
            TMP_FontAsset font = asset != null ? asset.Mono : null;
            if (font == null)
                Debug.LogError(
                    "[HUD] Не заданы DejaVu Sans Regular/Bold в Resources/HudTypography.",
                    context);
            return font;
        }

        internal static Sprite PanelSprite()
        {
            if (panelSprite != null)
                return panelSprite;
            // With this radius, corner rounds up to 5 and n is 5·2+2 = 12, so the texture has two
            // 5-pixel corners and a 2-pixel stretchable middle on each axis.
            float radius = 4.3636365f;
            int corner = Mathf.CeilToInt(radius);
            int n = corner * 2 + 2;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                name = "HUD 2.1 panel corners",
                hideFlags = HideFlags.DontSave
            };
            for (int y = 0; y < n; ++y)
            for (int x = 0; x < n; ++x)
            {
                // dx is how far the pixel centre lies outside the inner span [radius, n - radius]
                // on x, and zero inside it; for example x = 0 gives 4.36 - 0.5 ≈ 3.86.
                float dx = Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (n - radius), 0f);
                float dy = Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (n - radius), 0f);
                // Anti-aliased edge: alpha is 1 where the corner distance is at most radius - 0.5,
                // 0 beyond radius + 0.5, and linear in between.
                float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
            tex.Apply();
            // Borders equal to corner make this a 9-slice sprite, so Image.Type.Sliced in Apply
            // stretches only the middle and keeps the corners undistorted.
            panelSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect,
                new Vector4(corner, corner, corner, corner));
            panelSprite.hideFlags = HideFlags.DontSave;
            return panelSprite;
        }

        internal static RectTransform EnsureMenu(Transform root)
        {
            return EnsureTopButton(root, "Menu");
        }

        internal static RectTransform EnsureShip(Transform root)
        {
            return EnsureTopButton(root, "ShipButton");
        }

        static RectTransform EnsureTopButton(Transform root, string name)
        {
            // Buttons are created only under a root that already has a ContractPanel child;
            // otherwise null is returned.
            if (root == null || root.Find("ContractPanel") == null)
                return null;
            // An existing child with this name is returned as is, so repeated calls never
            // duplicate a button.
            if (root.Find(name) is RectTransform existing)
                return existing;

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(root, false);
            // Top-left anchor and pivot make anchoredPosition an offset from the root's top-left
            // corner, which is why the zone's y is negated below.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // HudZone gets the button name and a 1920×1080 rectangle; the returned x, y and size
            // become the button's position and size.
            Rect zone = HudCanvasScaling.HudZone(name,
                new Rect(0f, 0f, 1920f, 1080f));
            rt.anchoredPosition = new Vector2(zone.x, -zone.y);
            rt.sizeDelta = zone.size;
            go.GetComponent<Image>().raycastTarget = false;
            return rt;
        }

        public static void Apply(Transform root)
        {
            // Buttons are ensured before the font and palette check, so they exist even when Apply
            // returns early.
            EnsureMenu(root);
            EnsureShip(root);
            TMP_FontAsset mono = LoadMono(root);
            HudPalette palette = Resources.Load<HudPalette>("HudPalette");
            if (mono == null || palette == null)
                return;

            // includeInactive is true, so hidden texts are restyled as well.
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                text.font = mono;
                // Кег задаётся в экранных px 1920-эталона и делится на накопленный
                // local scale внутри панели, чтобы масштаб не применялся дважды.
                Transform owner = text.transform;
                float localScale = 1f;
                // Climbs to root's direct child, multiplying the x scales of the text and every
                // intermediate transform but not of that top zone object.
                while (owner.parent != null && owner.parent != root)
                {
                    localScale *= owner.localScale.x;
                    owner = owner.parent;
                }
                // Skips texts whose chain never reaches root (the loop stops at a parentless
                // transform), whose top object is not a listed zone, or that belong to TunerPanel.
                if (owner.parent != root || System.Array.IndexOf(HudCanvasScaling.ZoneNames,
                        owner.name) < 0 || owner.name == "TunerPanel")
                    continue;
                // Size rules run in order and later ones override: a Title in SystemsPanel gets
                // 10, a NetLabel in NetworkPanel ends at 7.4, and SpeedValue gets 20 in any zone.
                float size = 8f;
                bool title = text.name == "Title" || text.name == "NetLabel";
                bool value = title || text.name == "SpeedValue" || text.name == "FaState"
                             || text.name.EndsWith("Value");
                if (title)
                    size = owner.name == "ShipStatusPanel" || owner.name == "SystemsPanel"
                        ? 10 : 9;
                // In NetworkPanel only titles are bold, so texts there with a Value suffix stay
                // normal.
                if (owner.name == "NetworkPanel")
                    value = title;
                if (owner.name == "NetworkPanel")
                    size = text.name == "NetLabel" ? 7.4f
                        : text.name.EndsWith("Label") ? 5.8f : 6.8f;
                if (owner.name == "BottomStatusBar")
                    size = title ? 7.1f : 10;
                if (text.name == "SpeedValue") size = 20f;
                // Example: an 8 px text under an intermediate scale of 0.5 gets 8 × 2.1818182 /
                // 0.5 ≈ 34.9; the 0.01 floor prevents division by a zero scale.
                text.fontSize = size * 2.1818182f
                                / Mathf.Max(0.01f, localScale);
                text.characterSpacing = 0f;
                text.fontStyle = value ? FontStyles.Bold : FontStyles.Normal;
                // Titles use Amber, names containing Label or Caption use AmberDim, and everything
                // else uses Text.
                text.color = title ? palette.Amber
                    : text.name.Contains("Label") || text.name.Contains("Caption")
                        ? palette.AmberDim : palette.Text;
            }

            Transform compass = root.Find("CompassPanel");
            if (compass != null)
            {
                foreach (TMP_Text text in compass.GetComponentsInChildren<TMP_Text>(true))
                    text.color = text.name.StartsWith("CMark")
                        ? palette.AmberTick : palette.Amber;
                foreach (Image image in compass.GetComponentsInChildren<Image>(true))
                {
                    Color color = image.name.StartsWith("CompassTextBg")
                        ? palette.RootBackground : palette.Amber;
                    // Keeps each image's current alpha; only numbered background slots get a new
                    // one below.
                    color.a = image.color.a;
                    if (image.name.StartsWith("CompassTextBg")
                        && int.TryParse(image.name.Substring("CompassTextBg".Length), out int slot))
                    {
                        // Край ленты уходит в чёрный: плашки подложки гаснут к краям ленты.
                        float center = 1f - Mathf.Abs((slot + 0.5f) / 13f - 0.5f) * 2f;
                        // center is 1 in the middle of 13 slots and falls toward the ends: slot 6
                        // gives 1, slot 0 gives about 0.08. Slots past 12 go negative and
                        // SmoothStep clamps them to 0.
                        color.a = Mathf.SmoothStep(0f, 1f, center) * palette.PanelBackground.a;
                        RectTransform rt = image.rectTransform;
                        rt.sizeDelta = new Vector2(5.5384617f, rt.sizeDelta.y);
                    }
                    image.color = color;
                }
            }

            Transform radar = root.Find("RadarPanel");
            if (radar != null)
            {
                foreach (Image image in radar.GetComponentsInChildren<Image>(true))
                {
                    RectTransform rt = image.rectTransform;
                    // One thickness unit is 2.1818182 divided by the image's own x scale, the same
                    // multiplier used for font sizes.
                    float pixels = 2.1818182f / rt.localScale.x;
                    if (image.name.StartsWith("Ring"))
                    {
                        image.color = palette.Amber;
                        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 0.65f * pixels);
                    }
                    else if (image.name == "CrossH" || image.name == "CrossV")
                    {
                        image.color = palette.RadarGrid;
                        rt.sizeDelta = image.name == "CrossH"
                            ? new Vector2(rt.sizeDelta.x, 0.6f * pixels)
                            : new Vector2(0.6f * pixels, rt.sizeDelta.y);
                    }
                }
            }

            // Мини-плашки съёженных блоков — те же скруглённые панели, что у всех HUD-панелей.
            var miniPaths = new System.Collections.Generic.List<string>(
                HudCanvasScaling.ZoneNames);
            // Transform.Find accepts slash-separated paths, so these reach plates nested inside
            // BottomStatusBar.
            miniPaths.Add("BottomStatusBar/AssistMini");
            miniPaths.Add("BottomStatusBar/FuelMini");
            miniPaths.Add("BottomStatusBar/LightSpeedMini");
            foreach (string path in miniPaths)
            {
                RectTransform mini = root.Find(path) as RectTransform;
                // Paths with no object or no Image are skipped.
                if (mini == null || mini.GetComponent<Image>() == null)
                    continue;
                Image plate = mini.GetComponent<Image>();
                plate.color = palette.PanelBackground;
                plate.sprite = PanelSprite();
                plate.type = Image.Type.Sliced;
                // Children whose names start with Frame are hidden, leaving Hud21Border as the
                // visible frame.
                foreach (Transform child in mini)
                    if (child.name.StartsWith("Frame"))
                        child.gameObject.SetActive(false);
                // The border child is added only once; later calls find it by name and skip it.
                if (mini.Find("Hud21Border") == null)
                {
                    GameObject bord = new GameObject("Hud21Border", typeof(RectTransform));
                    RectTransform b = (RectTransform)bord.transform;
                    b.SetParent(mini, false);
                    // Zero offsets with full-stretch anchors make the border cover the whole
                    // plate.
                    b.anchorMin = Vector2.zero;
                    b.anchorMax = Vector2.one;
                    b.offsetMin = b.offsetMax = Vector2.zero;
                    ObjectInteractionHudBorder border = bord.AddComponent<ObjectInteractionHudBorder>();
                    border.Width = 1.5272727f;
                    // Same radius as PanelSprite, so the border follows the plate's rounded
                    // corners.
                    border.Radius = 4.3636365f;
                    border.color = palette.FrameStrong;
                    border.raycastTarget = false;
                }
            }
        }
    }
}
