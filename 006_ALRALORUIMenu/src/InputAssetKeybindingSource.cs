using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Resolves keybinding references against the flight input asset's Flight map. Labels are
    /// built from each binding's effective path, so a binding override applied to this asset
    /// instance shows with no screen change. An action the map does not declare yields an
    /// empty label.
    /// </summary>
    public sealed class InputAssetKeybindingSource : IKeybindingSource
    {
        /// <summary>The action map whose bindings this source reads by default.</summary>
        public const string FlightMapName = "Flight";

        /// <summary>
        /// Joins the parts of one composite and also the slots of an all-slots label. Both uses
        /// share this string.
        /// </summary>
        private const string PartSeparator = " / ";

        /// <summary>
        /// Keys are lower-case with no spaces, matching how Describe normalises the framework's
        /// name before looking it up. Any name not listed here keeps the framework's own wording.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ScreenNames =
            new Dictionary<string, string>
            {
                { "uparrow", "↑" },
                { "downarrow", "↓" },
                { "leftarrow", "←" },
                { "rightarrow", "→" },
                { "escape", "Esc" },
                { "esc", "Esc" },
                { "backquote", "`" },
                { "middlebutton", "MMB" },
                { "leftbutton", "LMB" },
                { "rightbutton", "RMB" },
                { "deltax", "Mouse" },
                { "delta/x", "Mouse" },
                { "minus", "-" },
                { "equals", "=" },
                { "space", "Space" },
                { "enter", "Enter" },
                { "tab", "Tab" },
            };

        private readonly InputActionMap map;

        /// <param name="asset">the wired flight input actions asset.</param>
        /// <param name="mapName">the map to read; defaults to the Flight map.</param>
        public InputAssetKeybindingSource(InputActionAsset asset, string mapName = FlightMapName)
        {
            // A missing asset or map leaves map null. HasAction then reports false and every label
            // is empty, so nothing throws.
            map = asset != null ? asset.FindActionMap(mapName) : null;
        }

        public bool HasAction(string action) => map != null && map.FindAction(action) != null;

        public string Label(KeybindingKeyRef reference)
        {
            InputAction action = map?.FindAction(reference.Action);
            if (action == null)
            {
                return string.Empty;
            }
            List<string> slots = SlotLabels(action);
            if (slots.Count == 0)
            {
                return string.Empty;
            }
            // A negative slot asks for every slot joined. A slot past the end yields an empty
            // label, not an exception.
            if (reference.BindingSlot < 0)
            {
                return Join(slots);
            }
            // Slot numbers count slots after composites are folded, not raw binding indices. A
            // composite followed by one plain key makes slot 0 the composite and slot 1 the key.
            return reference.BindingSlot < slots.Count ? slots[reference.BindingSlot] : string.Empty;
        }

        /// <summary>The action's bindings folded into slots: a composite is ONE slot with its
        /// parts joined by <see cref="PartSeparator"/>, and every plain binding is a slot of its own.
        /// Bindings whose path describes to nothing are skipped.</summary>
        private static List<string> SlotLabels(InputAction action)
        {
            var slots = new List<string>();
            string composite = string.Empty;
            bool inComposite = false;
            foreach (InputBinding binding in action.bindings)
            {
                if (binding.isComposite)
                {
                    // Flush the composite being collected, then start the next one.
                    if (inComposite && composite.Length > 0)
                    {
                        slots.Add(composite);
                    }
                    composite = string.Empty;
                    inComposite = true;
                    continue;
                }
                // The effective path is used, so an override on this asset instance is what the
                // label shows.
                string described = Describe(binding.effectivePath);
                if (described.Length == 0)
                {
                    continue;
                }
                if (binding.isPartOfComposite)
                {
                    // The parts join in binding order; W then S gives "W / S".
                    composite = composite.Length == 0 ? described : composite + PartSeparator + described;
                }
                else
                {
                    // A plain binding closes any open composite before it is added, so slots keep
                    // the order the bindings have.
                    if (inComposite && composite.Length > 0)
                    {
                        slots.Add(composite);
                    }
                    composite = string.Empty;
                    inComposite = false;
                    slots.Add(described);
                }
            }
            // A composite that ends the binding list has no later binding to close it, so it is
            // flushed here.
            if (inComposite && composite.Length > 0)
            {
                slots.Add(composite);
            }
            return slots;
        }

        private static string Describe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // The framework's short control name, without the device; a few get a screen name.
            string raw = InputControlPath.ToHumanReadableString(
                path,
                InputControlPath.HumanReadableStringOptions.OmitDevice
                | InputControlPath.HumanReadableStringOptions.UseShortNames);
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            // Lower-casing and removing spaces lets "Up Arrow" and "upArrow" both find "uparrow".
            string canonical = raw.ToLowerInvariant().Replace(" ", string.Empty);
            if (ScreenNames.TryGetValue(canonical, out string named))
            {
                return named;
            }
            // A single character is shown upper-case; a longer name stands as the framework wrote it.
            return raw.Length == 1 ? raw.ToUpperInvariant() : raw;
        }

        private static string Join(IReadOnlyList<string> slots)
        {
            string joined = string.Empty;
            foreach (string slot in slots)
            {
                joined = joined.Length == 0 ? slot : joined + PartSeparator + slot;
            }
            return joined;
        }
    }
}
