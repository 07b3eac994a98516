using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Детали панелей HUD 2.1 в единицах панели (панель шириной 132; одна единица — 24/11 единиц
    /// канвы). Box ставит потомка от левого верхнего угла владельца, Solid — такую же сплошную
    /// плашку-Image. Apply дорисовывает линию под заголовком у панелей корабля и систем.
    /// </summary>
    public static class Hud21PanelDetails
    {
        /// <summary>Canvas units per panel unit.</summary>
        public const float Unit = 24f / 11f;
        const float DividerLeft = 6.6489363f, DividerTop = 18.617022f, DividerWidth = 118.68352f, DividerHeight = 0.3324468f;
        static readonly string[] DividedPanels = { "ShipStatusPanel", "SystemsPanel" };

        public static void Apply(Transform hudRoot)
        {
            if (hudRoot == null) return;
            HudPalette palette = Resources.Load<HudPalette>("HudPalette");
            Color line = palette != null ? palette.FrameThin : new Color(1f, 0.667f, 0.2f, 0.4f);
            foreach (string name in DividedPanels)
            {
                Transform panel = hudRoot.Find(name);
                if (panel != null)
                    Solid(panel, "Hud21Divider", DividerLeft, DividerTop, DividerWidth, DividerHeight, line);
            }
        }

        /// <summary>Сплошная плашка: потомок parent с этим именем (создаётся, если его нет) с Image этого цвета.</summary>
        public static Image Solid(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            if (parent == null) return null;
            Transform child = parent.Find(name);
            if (child == null)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(parent, false);
                child = go.transform;
            }
            Image image = child.GetComponent<Image>();
            if (image == null) image = child.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            Box(parent, name, x, y, w, h);
            return image;
        }

        /// <summary>Ставит потомка childName: левый верхний угол (x, y) и размер w × h в единицах панели.</summary>
        public static void Box(Transform parent, string childName, float x, float y, float w, float h)
        {
            if (parent == null || !(parent.Find(childName) is RectTransform rect)) return;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x * Unit, -y * Unit);
            rect.sizeDelta = new Vector2(w * Unit, h * Unit);
        }
    }
}
