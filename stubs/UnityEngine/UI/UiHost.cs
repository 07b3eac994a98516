// Stand-in for the Unity engine: the UI's frame work (panel updates, canvas render events) and the host-facing side
// of the UI that a renderer and a pointer would give in Unity: read what the screens show as plain text, click,
// hover and type on named elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace UnityEngine.UIElements
{
    /// <summary>Hooks the UI into the stand-in's player loop (once).</summary>
    internal static class UiRuntime
    {
        static bool s_Initialized;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void Init()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            EngineHost.LateFrame += OnLateFrame;
            Resources.RegisterLoader(typeof(VisualTreeAsset), ".uxml", (path, type) => VisualTreeAsset.LoadFromFile(path));
        }

        /// <summary>Where Unity renders: panels update (scheduler, layout, geometry events), canvases are about to draw.</summary>
        static void OnLateFrame()
        {
            Panel.UpdateAll();
            Canvas.RaiseRender();
            UnityEngine.UI.Graphic.RebuildAll();
        }
    }
}

namespace UnityEngine
{
    /// <summary>What a host uses in place of a screen and a pointer: plain-text views of the UI and input sent to it.</summary>
    public static class UiHost
    {
        // ---- reading ----

        /// <summary>Everything shown: each active UI document (in sorting order), each active root canvas and the OnGUI draws.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var doc in ActiveDocuments())
            {
                var text = ElementText(doc.rootVisualElement);
                if (text.Length == 0) continue;
                sb.Append("== ").Append(doc.gameObject.name).Append(" ==\n").Append(text);
            }
            foreach (var canvas in ActiveRootCanvases())
            {
                var text = CanvasText(canvas.gameObject);
                if (text.Length == 0) continue;
                sb.Append("== ").Append(canvas.gameObject.name).Append(" ==\n").Append(text);
            }
            // What the last OnGUI pass drew, over everything else.
            if (GUI.s_Shown.Count > 0) sb.Append("== OnGUI ==\n").Append(string.Concat(GUI.s_Shown.Select(l => l + "\n")));
            return sb.ToString();
        }

        /// <summary>The visible text of a UI Toolkit tree, one line per text; a clickable element shows as
        /// "[Name] its texts" (click it by that name); "(disabled)" and the focused "&gt;" are marked.</summary>
        public static string ElementText(VisualElement root)
        {
            var sb = new StringBuilder();
            if (root != null)
            {
                (root.panel as Panel)?.Update(force: true);
                Write(root, sb);
            }
            return sb.ToString();
        }

        public static string DocumentText(UIDocument document) => document != null ? ElementText(document.rootVisualElement) : string.Empty;

        static bool Shown(VisualElement e)
        {
            var s = e.resolvedStyle;
            return s.display != DisplayStyle.None && s.visibility == Visibility.Visible && s.opacity > 0f;
        }

        static bool IsClickable(VisualElement e) =>
            e is Button || e is Toggle || e.ClassListContains("menu-activatable") || e.HasCallbacks(typeof(ClickEvent));

        static void Write(VisualElement e, StringBuilder sb)
        {
            if (!Shown(e)) return;
            if (IsClickable(e) && !(e is DocumentRoot))
            {
                var texts = new List<string>();
                Collect(e, texts);
                // An unnamed control is shown (and found by Click) by its text.
                if (!string.IsNullOrEmpty(e.name) || texts.Count > 0)
                {
                    bool named = !string.IsNullOrEmpty(e.name);
                    sb.Append(Marks(e)).Append('[').Append(named ? e.name : string.Join(" · ", texts)).Append(']');
                    if (named && texts.Count > 0) sb.Append(' ').Append(string.Join(" · ", texts));
                    sb.Append('\n');
                    return;
                }
            }
            var own = OwnText(e);
            if (own != null) sb.Append(Marks(e)).Append(own).Append('\n');
            for (int i = 0; i < e.hierarchy.childCount; i++) Write(e.hierarchy[i], sb);
        }

        static string Marks(VisualElement e)
        {
            var marks = e.focusController?.focusedElement == e ? "> " : "";
            if (!e.enabledInHierarchy) marks += "(disabled) ";
            return marks;
        }

        static void Collect(VisualElement e, List<string> into)
        {
            if (!Shown(e)) return;
            var own = OwnText(e);
            if (own != null) into.Add(own);
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], into);
        }

        static string OwnText(VisualElement e)
        {
            switch (e)
            {
                case TextElement t when !string.IsNullOrWhiteSpace(t.text):
                    return Clean(t.enableRichText ? RichText.Strip(t.text) : t.text);
                case Toggle toggle:
                    return (toggle.value ? "[x]" : "[ ]") + (string.IsNullOrWhiteSpace(toggle.text) ? "" : " " + Clean(toggle.text));
                case Slider slider:
                    return (string.IsNullOrEmpty(slider.name) ? "" : slider.name + ": ")
                        + $"{slider.value:0.###} ({slider.lowValue:0.###}..{slider.highValue:0.###})";
                default:
                    return null;
            }
        }

        static string Clean(string text) => string.Join(" / ", text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

        /// <summary>The visible text of a uGUI hierarchy: TextMeshPro and legacy texts; a GameObject with a button or
        /// click handler shows as "[Name] its texts".</summary>
        public static string CanvasText(GameObject root)
        {
            var sb = new StringBuilder();
            if (root != null && root.activeInHierarchy) Write(root.transform, sb);
            return sb.ToString();
        }

        static bool Hidden(Transform t)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return true;
            var canvas = t.GetComponent<Canvas>();
            return canvas != null && !canvas.enabled;
        }

        static void Write(Transform t, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy || Hidden(t)) return;
            if (t.GetComponents<Component>().Any(c => c is IPointerClickHandler && (c is not Behaviour b || b.enabled)))
            {
                var texts = new List<string>();
                Collect(t, texts);
                var selectable = t.GetComponent<UnityEngine.UI.Selectable>();
                sb.Append(selectable != null && !selectable.IsInteractable() ? "(disabled) " : "")
                    .Append('[').Append(t.gameObject.name).Append(']');
                if (texts.Count > 0) sb.Append(' ').Append(string.Join(" · ", texts));
                sb.Append('\n');
                return;
            }
            var own = OwnText(t);
            if (own != null) sb.Append(own).Append('\n');
            for (int i = 0; i < t.childCount; i++) Write(t.GetChild(i), sb);
        }

        static void Collect(Transform t, List<string> into)
        {
            if (!t.gameObject.activeInHierarchy || Hidden(t)) return;
            var own = OwnText(t);
            if (own != null) into.Add(own);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
        }

        static string OwnText(Transform t)
        {
            var tmp = t.GetComponent<TMPro.TMP_Text>();
            if (tmp != null && tmp.enabled && tmp.color.a > 0f && !string.IsNullOrWhiteSpace(tmp.text))
                return Clean(tmp.GetParsedText());
            var legacy = t.GetComponent<UnityEngine.UI.Text>();
            if (legacy != null && legacy.enabled && legacy.color.a > 0f && !string.IsNullOrWhiteSpace(legacy.text))
                return Clean(legacy.supportRichText ? RichText.Strip(legacy.text) : legacy.text);
            return null;
        }

        // ---- finding ----

        /// <summary>Enabled documents on active GameObjects, lowest sorting order first.</summary>
        public static IReadOnlyList<UIDocument> ActiveDocuments() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(d => d.isActiveAndEnabled && d.rootVisualElement != null && d.rootVisualElement.panel != null)
                .OrderBy(d => d.panelSettings != null ? d.panelSettings.sortingOrder : 0f).ThenBy(d => d.sortingOrder).ToList();

        /// <summary>Enabled root canvases on active GameObjects, lowest sorting order first.</summary>
        public static IReadOnlyList<Canvas> ActiveRootCanvases() =>
            Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderBy(c => c.sortingOrder).ToList();

        /// <summary>A shown element with this name in the active documents, the top-most document first; else a shown
        /// unnamed clickable element whose text is this (as ElementText shows it).</summary>
        public static VisualElement FindElement(string name)
        {
            var docs = ActiveDocuments().Reverse().ToList();
            foreach (var doc in docs)
            {
                (doc.rootVisualElement.panel as Panel)?.Update(force: true);
                var found = doc.rootVisualElement.Query<VisualElement>(name).ToList().FirstOrDefault(ShownInTree);
                if (found != null) return found;
            }
            foreach (var doc in docs)
            {
                var found = doc.rootVisualElement.Query<VisualElement>().ToList().FirstOrDefault(e =>
                    string.IsNullOrEmpty(e.name) && IsClickable(e) && ShownInTree(e) && TextOf(e) == name);
                if (found != null) return found;
            }
            return null;
        }

        static string TextOf(VisualElement e)
        {
            var texts = new List<string>();
            Collect(e, texts);
            return string.Join(" · ", texts);
        }

        static bool ShownInTree(VisualElement e)
        {
            for (var p = e; p != null; p = p.hierarchy.parent) if (!Shown(p)) return false;
            return true;
        }

        /// <summary>An active GameObject with this name under the active canvases, the top-most canvas first.</summary>
        public static GameObject FindUiObject(string name)
        {
            foreach (var canvas in ActiveRootCanvases().Reverse())
            {
                var found = Find(canvas.transform, name);
                if (found != null) return found;
            }
            return null;
        }

        static GameObject Find(Transform t, string name)
        {
            if (!t.gameObject.activeInHierarchy || Hidden(t)) return null;
            if (t.gameObject.name == name) return t.gameObject;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = Find(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // ---- pointer ----

        /// <summary>Clicks the element or GameObject with this name (UI Toolkit documents first), else presses the OnGUI
        /// button with this caption (in the next OnGUI pass); false if none is shown.</summary>
        public static bool Click(string name)
        {
            var element = FindElement(name);
            if (element != null) return Click(element);
            var go = FindUiObject(name);
            return go != null ? Click(go) : GUI.Press(name);
        }

        /// <summary>A left click on an element: pointer down (which focuses it), pointer up, click; sent to the element
        /// itself or, if it ignores the pointer, its nearest ancestor that takes it.</summary>
        public static bool Click(VisualElement element, EventModifiers modifiers = EventModifiers.None)
        {
            var target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.hierarchy.parent;
            if (target == null || target.panel == null) return false;
            var position = target.worldBound.center;
            Hover(target);
            Send<PointerDownEvent>(target, position, modifiers);
            var focusable = target;
            while (focusable != null && !focusable.canGrabFocus) focusable = focusable.hierarchy.parent;
            focusable?.Focus();
            Send<PointerUpEvent>(target, position, modifiers);
            Send<ClickEvent>(target, position, modifiers);
            return true;
        }

        static void Send<T>(VisualElement target, Vector2 position, EventModifiers modifiers) where T : PointerEventBase<T>, new()
        {
            if (!target.enabledInHierarchy) return;
            using var e = PointerEventBase<T>.GetPooled();
            e.target = PointerCaptureRegistry.Get(PointerId.mousePointerId) ?? target;
            e.pointerId = PointerId.mousePointerId;
            e.button = 0;
            e.clickCount = 1;
            e.modifiers = modifiers;
            e.position = position;
            e.localPosition = position - target.worldBound.position;
            ((VisualElement)e.target).SendEvent(e);
        }

        static VisualElement s_Hovered;

        /// <summary>Moves the pointer onto an element: leave events for the old one, enter events for the new one.</summary>
        public static bool Hover(string name)
        {
            var element = FindElement(name);
            if (element == null) return false;
            Hover(element);
            return true;
        }

        public static void Hover(VisualElement element)
        {
            if (s_Hovered == element) return;
            if (s_Hovered != null && s_Hovered.panel != null)
            {
                using (var e = MouseLeaveEvent.GetPooled()) { e.target = s_Hovered; s_Hovered.SendEvent(e); }
                using (var e = PointerLeaveEvent.GetPooled()) { e.target = s_Hovered; s_Hovered.SendEvent(e); }
            }
            s_Hovered = element;
            if (element == null) return;
            using (var e = MouseEnterEvent.GetPooled()) { e.target = element; e.mousePosition = element.worldBound.center; element.SendEvent(e); }
            using (var e = PointerEnterEvent.GetPooled()) { e.target = element; e.position = element.worldBound.center; element.SendEvent(e); }
        }

        /// <summary>A left click on a uGUI GameObject: enter, down, up and click, each to the nearest handler above it.</summary>
        public static bool Click(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            var rect = go.transform as RectTransform;
            // The pointer data the Input System UI module reports for a mouse.
            var data = new UnityEngine.InputSystem.UI.ExtendedPointerEventData(EventSystem.current)
            {
                pointerType = UnityEngine.InputSystem.UI.UIPointerType.MouseOrPen, device = UnityEngine.InputSystem.Mouse.current,
                button = PointerEventData.InputButton.Left, pointerId = -1, clickCount = 1, eligibleForClick = true,
                position = rect != null ? (Vector2)rect.TransformPoint(rect.rect.center) : Vector2.zero,
                clickTime = Time.unscaledTime
            };
            data.pressPosition = data.position;
            data.pointerEnter = go;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerEnterHandler);
            data.pointerPress = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            data.rawPointerPress = go;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (clickHandler == null) return data.pointerPress != null;
            data.pointerClick = clickHandler;
            ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        /// <summary>Drags a slider to a value, or sets a toggle (value != 0), as the pointer would: a ChangeEvent follows.</summary>
        public static bool SetValue(string name, float value)
        {
            switch (FindElement(name))
            {
                case Slider slider when slider.enabledInHierarchy: slider.value = value; return true;
                case SliderInt sliderInt when sliderInt.enabledInHierarchy: sliderInt.value = (int)Math.Round(value); return true;
                case Toggle toggle when toggle.enabledInHierarchy: toggle.value = value != 0f; return true;
                default: return false;
            }
        }

        // ---- keyboard ----

        /// <summary>A key press or release as the UI sees it: a KeyDown/KeyUp event to the focused element (else the
        /// top document's root), and on press the navigation event the key stands for (arrows move, Tab moves next or
        /// previous, Return submits, Escape cancels), also sent to uGUI's selected object.</summary>
        public static void SendKey(KeyCode key, bool down = true, char character = '\0', EventModifiers modifiers = EventModifiers.None)
            => SendKey(key, down, character, modifiers, navigate: true);

        internal static void SendKey(KeyCode key, bool down, char character, EventModifiers modifiers, bool navigate)
        {
            var target = KeyTarget();
            if (target != null)
            {
                if (down) { using var e = KeyDownEvent.GetPooled(character, key, modifiers); e.target = target; target.SendEvent(e); }
                else { using var e = KeyUpEvent.GetPooled(character, key, modifiers); e.target = target; target.SendEvent(e); }
            }
            if (!down || !navigate) return;
            switch (key)
            {
                case KeyCode.UpArrow: Navigate(NavigationMoveEvent.Direction.Up, modifiers); break;
                case KeyCode.DownArrow: Navigate(NavigationMoveEvent.Direction.Down, modifiers); break;
                case KeyCode.LeftArrow: Navigate(NavigationMoveEvent.Direction.Left, modifiers); break;
                case KeyCode.RightArrow: Navigate(NavigationMoveEvent.Direction.Right, modifiers); break;
                case KeyCode.Tab:
                    Navigate((modifiers & EventModifiers.Shift) != 0 ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next, modifiers);
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter: Submit(); break;
                case KeyCode.Escape: Cancel(); break;
            }
        }

        static VisualElement KeyTarget()
        {
            var docs = ActiveDocuments();
            foreach (var doc in docs.Reverse())
                if (doc.rootVisualElement.focusController?.focusedElement is VisualElement focused && focused.panel != null) return focused;
            return docs.Count > 0 ? docs[docs.Count - 1].rootVisualElement : null;
        }

        public static void Navigate(NavigationMoveEvent.Direction direction, EventModifiers modifiers = EventModifiers.None)
        {
            var target = KeyTarget();
            if (target == null) return;
            using var e = NavigationMoveEvent.GetPooled(direction);
            e.modifiers = modifiers;
            e.target = target;
            target.SendEvent(e);
        }

        public static void Submit()
        {
            var target = KeyTarget();
            if (target != null)
            {
                using var e = NavigationSubmitEvent.GetPooled();
                e.target = target;
                target.SendEvent(e);
            }
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null) ExecuteEvents.Execute(selected, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }

        public static void Cancel()
        {
            var target = KeyTarget();
            if (target != null)
            {
                using var e = NavigationCancelEvent.GetPooled();
                e.target = target;
                target.SendEvent(e);
            }
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null) ExecuteEvents.Execute(selected, new BaseEventData(EventSystem.current), ExecuteEvents.cancelHandler);
        }

        /// <summary>Runs the UI's frame work now (scheduler, layout, geometry events), as at the end of a frame.</summary>
        public static void UpdatePanels() => Panel.UpdateAll();
    }
}
