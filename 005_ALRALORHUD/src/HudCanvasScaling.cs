using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Масштаб и зоны HUD. Канва HUD — эталон 1920×1080 с подгонкой по высоте; зоны панелей заданы
    /// в единицах макета 660×495 (4:3), вписанного в безопасную область: единица u =
    /// min(высота/495, ширина/660), на экране 16:9 это 24/11 px эталона. Левые зоны прижаты к левому
    /// краю безопасной области, правые — к правому, средние — к её центру. Прямоугольники — с
    /// началом в левом верхнем углу (y вниз).
    /// </summary>
    public static class HudCanvasScaling
    {
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        public const float MockupWidth = 660f, MockupHeight = 495f;
        const float Margin = 12f, PanelWidth = 132f;

        public static readonly string[] ZoneNames =
        {
            "ShipStatusPanel", "SystemsPanel", "ContractPanel", "NetworkPanel", "TunerPanel", "BottomStatusBar",
            "CompassPanel", "RadarPanel", "TargetPanel", "Menu", "ShipButton",
        };

        /// <summary>Эталон 1920×1080, подгонка по высоте: одна единица макета — всегда 24/11 единиц канвы.</summary>
        public static void Apply(CanvasScaler scaler)
        {
            if (scaler == null) return;
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
        }

        /// <summary>Единица макета в единицах прямоугольника safe.</summary>
        public static float Unit(Rect safe) => Mathf.Max(0f, Mathf.Min(safe.height / MockupHeight, safe.width / MockupWidth));

        /// <summary>Зона панели в координатах safe (левый верхний угол, y вниз); пустой Rect для неизвестного имени.</summary>
        public static Rect HudZone(string zone, Rect canvasSafe)
        {
            float u = Unit(canvasSafe);
            float left = canvasSafe.xMin, right = canvasSafe.xMax, top = canvasSafe.yMin, bottom = canvasSafe.yMax;
            float center = canvasSafe.center.x;
            Rect Left(float y, float w, float h) => new Rect(left + Margin * u, top + y * u, w * u, h * u);
            Rect Right(float y, float w, float h, float shift = 0f) => new Rect(right - (Margin + w + shift) * u, top + y * u, w * u, h * u);
            Rect Middle(float y, float w, float h) => new Rect(center - w * 0.5f * u, top + y * u, w * u, h * u);
            Rect LeftBottom(float above, float w, float h) => new Rect(left + Margin * u, bottom - (above + h) * u, w * u, h * u);
            Rect MiddleBottom(float above, float w, float h) => new Rect(center - w * 0.5f * u, bottom - (above + h) * u, w * u, h * u);
            const float buttonsTop = Margin + PanelWidth + 8f + 200f + 8f;
            switch (zone)
            {
                case "ShipStatusPanel": return Left(Margin, PanelWidth, 112f);
                case "SystemsPanel": return Left(Margin + 120f, PanelWidth, 54f);
                case "ContractPanel": return Left(Margin + 182f, PanelWidth, 96f);
                case "TunerPanel": return LeftBottom(Margin, PanelWidth, 101f);
                case "NetworkPanel": return LeftBottom(Margin + 101f + 8f, PanelWidth, 20f);
                case "BottomStatusBar": return MiddleBottom(Margin, 340f, 49f);
                case "CompassPanel": return Middle(Margin, 340f, 28f);
                case "RadarPanel": return Right(Margin, PanelWidth, PanelWidth);
                case "TargetPanel": return Right(Margin + PanelWidth + 8f, PanelWidth, 200f);
                case "ShipButton": return Right(buttonsTop, 62f, 20f);
                case "Menu": return Right(buttonsTop, 62f, 20f, 70f);
                default: return default;
            }
        }

        /// <summary>Безопасная область с началом внизу слева (Screen.safeArea) — в координаты сверху слева.</summary>
        public static Rect SafeTopLeft(Rect safeBottomLeft, float height)
            => new Rect(safeBottomLeft.x, height - safeBottomLeft.yMax, safeBottomLeft.width, safeBottomLeft.height);

        /// <summary>Безопасная область экрана в единицах прямоугольника rect (сверху слева).</summary>
        public static Rect CanvasSafeArea(RectTransform rect)
        {
            Rect safe = SafeTopLeft(Screen.safeArea, Screen.height);
            float width = rect != null ? rect.rect.width : 0f;
            float k = width > 0f && Screen.width > 0 ? width / Screen.width : 1f;
            return new Rect(safe.x * k, safe.y * k, safe.width * k, safe.height * k);
        }

        /// <summary>
        /// Ставит зонные панели HUD (прямые потомки root с именами из <see cref="ZoneNames"/>) в их зоны:
        /// safe и render — в пикселях экрана, позиции переводятся в единицы канвы root.
        /// </summary>
        public static void PlaceHud(Transform root, Rect safe, Vector2 render)
        {
            if (root == null) return;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor
                : render.y > 0f ? render.y / ReferenceResolution.y : 1f;
            foreach (string name in ZoneNames)
            {
                if (!(root.Find(name) is RectTransform panel)) continue;
                Rect zone = HudZone(name, safe);
                if (zone.width <= 0f || zone.height <= 0f) continue;
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 1f);
                panel.anchoredPosition = new Vector2(zone.x / scale, -zone.y / scale);
                panel.sizeDelta = zone.size / scale;
            }
        }

        /// <summary>Док HUD: ячейка 0 — радио (внизу слева), 1 и 2 — плашки топлива и энергии внизу справа.</summary>
        public static DockLayout RadioLayout(Rect safe) => new DockLayout(safe);

        public readonly struct DockLayout
        {
            readonly Rect safe;

            public DockLayout(Rect safe) { this.safe = safe; }

            /// <summary>Ячейки 1 и 2 — 82×49 единиц у нижнего края, энергия крайняя справа, топливо левее через 8 единиц.</summary>
            public Rect Cell(int index)
            {
                if (index <= 0) return HudZone("TunerPanel", safe);
                float u = Unit(safe), w = 82f * u, h = 49f * u;
                float x = safe.xMax - (Margin + 82f + (2 - Mathf.Min(index, 2)) * 90f) * u;
                return new Rect(x, safe.yMax - (Margin + 49f) * u, w, h);
            }
        }
    }
}
