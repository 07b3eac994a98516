using System;
using System.Collections.Generic;

namespace ALRALOR.UI.Menu
{
    /// <summary>A reference to one action's keys: a single binding slot, or all of them
    /// joined when <see cref="BindingSlot"/> is negative.</summary>
    public readonly struct KeybindingKeyRef
    {
        /// <summary>
        /// The default of -1 means the label covers every slot of the action.
        /// </summary>
        public KeybindingKeyRef(string action, int bindingSlot = -1)
        {
            Action = action;
            BindingSlot = bindingSlot;
        }

        public string Action { get; }
        public int BindingSlot { get; }
    }

    /// <summary>One key column of a row: the references whose labels it shows.</summary>
    public sealed class KeybindingKeySlot
    {
        public KeybindingKeySlot(params KeybindingKeyRef[] refs)
        {
            Refs = refs;
        }

        public IReadOnlyList<KeybindingKeyRef> Refs { get; }

        /// <summary>
        /// The shared Empty instance and any slot built with no references both count as empty.
        /// </summary>
        public bool IsEmpty => Refs.Count == 0;

        /// <summary>
        /// One shared instance is enough because the slot holds no state that can change.
        /// </summary>
        public static readonly KeybindingKeySlot Empty = new KeybindingKeySlot(Array.Empty<KeybindingKeyRef>());
    }

    /// <summary>
    /// One keyboard reference row as DATA — identity, caption, group, the two key slots and the
    /// qualifier printed beside the keys. The modifier rows that have no InputAction declare
    /// themselves with <see cref="KeybindingCarrier.HardcodedModifier"/> and carry their key
    /// names as literals.
    /// </summary>
    public sealed class KeybindingRowDefinition
    {
        public KeybindingRowDefinition(
            string id,
            string caption,
            KeybindingGroupId group,
            KeybindingKeySlot primary,
            KeybindingKeySlot secondary = null,
            string qualifier = null,
            KeybindingCarrier carrier = KeybindingCarrier.InputAction,
            string hardcodedPrimary = null,
            string hardcodedSecondary = null)
        {
            Id = id;
            Caption = caption;
            Group = group;
            Primary = primary;
            // A missing secondary becomes the shared empty slot, so readers never have to check it
            // for null.
            Secondary = secondary ?? KeybindingKeySlot.Empty;
            Qualifier = qualifier;
            Carrier = carrier;
            HardcodedPrimary = hardcodedPrimary;
            HardcodedSecondary = hardcodedSecondary;
        }

        public string Id { get; }
        public string Caption { get; }
        public string Qualifier { get; }
        public KeybindingGroupId Group { get; }
        public KeybindingCarrier Carrier { get; }
        public KeybindingKeySlot Primary { get; }
        public KeybindingKeySlot Secondary { get; }
        public string HardcodedPrimary { get; }
        public string HardcodedSecondary { get; }
    }

    /// <summary>
    /// The closed set of rows the keybinding overlay lists, grouped and ordered for display.
    /// Every row but the two modifiers (cursor mode and camera orbit) reads its keys from an
    /// InputAction.
    /// </summary>
    public static class KeybindingCatalog
    {
        public const string CursorModeId = "modifier:CursorMode";
        public const string CameraOrbitId = "modifier:CameraOrbit";
        /// <summary>
        /// These key names are shown exactly as written and are not looked up from the input
        /// bindings, so a rebind will not change them.
        /// </summary>
        private const string CursorModeKey = "Left Alt";
        private const string CameraOrbitPrimaryKey = "Left Shift";
        private const string CameraOrbitSecondaryKey = "MMB";

        public static IReadOnlyList<KeybindingRowDefinition> Rows => RowsBackingField;

        /// <summary>The display title of a group.</summary>
        public static string GroupTitle(KeybindingGroupId group)
        {
            switch (group)
            {
                case KeybindingGroupId.Flight: return "FLIGHT";
                case KeybindingGroupId.NavigationAndObjectives: return "NAVIGATION & OBJECTIVES";
                case KeybindingGroupId.CameraSystem: return "CAMERA / SYSTEM";
                // Every group not named above falls to the last title, including TunerComms.
                default: return "TUNER / COMMS";
            }
        }

        /// <summary>The left/right column assignment: only Flight rides the left column.</summary>
        public static bool IsLeftColumn(KeybindingGroupId group) => group == KeybindingGroupId.Flight;

        // Declaration order = on-overlay row order within each group. The keys are resolved
        // through IKeybindingSource, never hardcoded, except for the two modifier rows.
        private static readonly KeybindingRowDefinition[] RowsBackingField =
        {
            new KeybindingRowDefinition("Thrust", "Thrust forward / back", KeybindingGroupId.Flight,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Thrust", 0)),
                secondary: new KeybindingKeySlot(new KeybindingKeyRef("Thrust", 1))),
            new KeybindingRowDefinition("Strafe", "Strafe left / right", KeybindingGroupId.Flight,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Strafe", 0)),
                secondary: new KeybindingKeySlot(new KeybindingKeyRef("Strafe", 1))),
            new KeybindingRowDefinition("MouseYaw", "Yaw — turn the ship", KeybindingGroupId.Flight,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("MouseYaw")),
                secondary: new KeybindingKeySlot(new KeybindingKeyRef("Yaw"))),
            new KeybindingRowDefinition("Break", "Brake", KeybindingGroupId.Flight,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Break"))),
            new KeybindingRowDefinition("ToggleFA", "Flight Assist", KeybindingGroupId.Flight,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("ToggleFA"))),
            new KeybindingRowDefinition(CursorModeId, "Cursor mode", KeybindingGroupId.Flight,
                primary: KeybindingKeySlot.Empty, secondary: KeybindingKeySlot.Empty,
                qualifier: "(hold)", carrier: KeybindingCarrier.HardcodedModifier,
                hardcodedPrimary: CursorModeKey),
            new KeybindingRowDefinition(CameraOrbitId, "Camera orbit", KeybindingGroupId.Flight,
                primary: KeybindingKeySlot.Empty, secondary: KeybindingKeySlot.Empty,
                qualifier: "(hold)", carrier: KeybindingCarrier.HardcodedModifier,
                hardcodedPrimary: CameraOrbitPrimaryKey, hardcodedSecondary: CameraOrbitSecondaryKey),

            new KeybindingRowDefinition("Contracts", "Projects", KeybindingGroupId.NavigationAndObjectives,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Contracts"))),
            new KeybindingRowDefinition("Map", "Map", KeybindingGroupId.NavigationAndObjectives,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Map"))),
            new KeybindingRowDefinition("Tab", "Next target", KeybindingGroupId.NavigationAndObjectives,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Tab"))),
            new KeybindingRowDefinition("TargetLock", "Target lock", KeybindingGroupId.NavigationAndObjectives,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("TargetLock"))),
            new KeybindingRowDefinition("ContextAction", "Context Action", KeybindingGroupId.NavigationAndObjectives,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("ContextAction"))),

            new KeybindingRowDefinition("ToggleCamera", "View", KeybindingGroupId.CameraSystem,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("ToggleCamera"))),
            new KeybindingRowDefinition("Pause", "Menu / Back", KeybindingGroupId.CameraSystem,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("Pause"))),
            new KeybindingRowDefinition("ToggleFps", "Frame counter", KeybindingGroupId.CameraSystem,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("ToggleFps"))),

            // The radio's group.
            new KeybindingRowDefinition("CycleStation", "Next station", KeybindingGroupId.TunerComms,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("CycleStation"))),
            new KeybindingRowDefinition("LikeTrack", "Like track", KeybindingGroupId.TunerComms,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("LikeTrack"))),
            new KeybindingRowDefinition("EmoteRadial", "Emote radial", KeybindingGroupId.TunerComms,
                primary: new KeybindingKeySlot(new KeybindingKeyRef("EmoteRadial")),
                qualifier: "(hold)"),
            new KeybindingRowDefinition("VolumeDown", "Radio volume", KeybindingGroupId.TunerComms,
                primary: new KeybindingKeySlot(
                    new KeybindingKeyRef("VolumeDown"), new KeybindingKeyRef("VolumeUp")),
                qualifier: "(min = mute)"),
        };

        /// <summary>
        /// Fixes the order in which groups are shown. A group not listed here would not be given a
        /// place in this order.
        /// </summary>
        public static IReadOnlyList<KeybindingGroupId> GroupOrder { get; } = new[]
        {
            KeybindingGroupId.Flight,
            KeybindingGroupId.NavigationAndObjectives,
            KeybindingGroupId.CameraSystem,
            KeybindingGroupId.TunerComms,
        };
    }

    /// <summary>One resolved row: the catalog's identity, caption, qualifier and group plus the
    /// two resolved key slots; a slot is empty when none of its references labels.</summary>
    public sealed class KeybindingRow
    {
        public KeybindingRow(string id, string caption, string qualifier, KeybindingGroupId group,
            string primaryKey, string secondaryKey)
        {
            Id = id;
            Caption = caption;
            Qualifier = qualifier;
            Group = group;
            PrimaryKey = primaryKey;
            SecondaryKey = secondaryKey;
        }

        public string Id { get; }
        public string Caption { get; }
        public string Qualifier { get; }
        public KeybindingGroupId Group { get; }
        public string PrimaryKey { get; }
        public string SecondaryKey { get; }
    }

    /// <summary>
    /// One rendered overlay: the catalog rows whose Primary carrier the source has, minus the
    /// rows the suppression source claims, each with its key slots resolved once at construction.
    /// </summary>
    public sealed class KeybindingReferenceModel
    {
        public const string SlotSeparator = " / ";

        private readonly List<KeybindingRow> rows = new List<KeybindingRow>();

        /// <param name="source">the resolved carrier — an asset-backed source in production,
        /// a test double headlessly.</param>
        /// <param name="suppression">rows whose id it suppresses are left out; null keeps all.</param>
        /// <param name="catalog">the catalog under test; null means the shipping catalog.</param>
        public KeybindingReferenceModel(
            IKeybindingSource source, IKeybindingSuppressionSource suppression = null,
            IReadOnlyList<KeybindingRowDefinition> catalog = null)
        {
            // A null catalog means the shipping catalog. A test can pass its own list to check the
            // filtering without the real rows.
            foreach (KeybindingRowDefinition definition in catalog ?? KeybindingCatalog.Rows)
            {
                // The carrier is checked before suppression, so a row without a carrier is dropped
                // whatever the suppression source says.
                if (!HasCarrier(definition, source))
                {
                    continue;
                }
                if (suppression != null && suppression.IsSuppressed(definition.Id))
                {
                    continue;
                }
                // Labels are read once, here. A binding change made after construction shows only
                // in a new model.
                rows.Add(new KeybindingRow(
                    definition.Id, definition.Caption, definition.Qualifier, definition.Group,
                    ResolveSlot(definition, definition.Primary, definition.HardcodedPrimary, source),
                    ResolveSlot(definition, definition.Secondary, definition.HardcodedSecondary, source)));
            }
        }

        public IReadOnlyList<KeybindingRow> Rows => rows;

        public IReadOnlyList<KeybindingRow> RowsOf(KeybindingGroupId group)
        {
            var result = new List<KeybindingRow>();
            foreach (KeybindingRow row in rows)
            {
                if (row.Group == group)
                {
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>A modifier always has its carrier; an action row has one only when its Primary
        /// slot is not empty and EVERY reference in it names an action the source declares.</summary>
        private static bool HasCarrier(KeybindingRowDefinition definition, IKeybindingSource source)
        {
            // Modifier rows never ask the source, so they appear even with an empty or missing
            // input map.
            if (definition.Carrier == KeybindingCarrier.HardcodedModifier)
            {
                return true;
            }
            if (definition.Primary.IsEmpty)
            {
                return false;
            }
            foreach (KeybindingKeyRef reference in definition.Primary.Refs)
            {
                if (!source.HasAction(reference.Action))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A slot's keys — its references' labels with ' / ' between references,
        /// skipping an unlabelled reference without emptying its neighbours; a slot is
        /// empty only when no reference labels.</summary>
        private static string ResolveSlot(
            KeybindingRowDefinition definition, KeybindingKeySlot slot, string hardcoded,
            IKeybindingSource source)
        {
            if (definition.Carrier == KeybindingCarrier.HardcodedModifier)
            {
                // A modifier with no hardcoded key, such as Cursor mode's secondary, gives an
                // empty string, never null.
                return hardcoded ?? string.Empty;
            }
            if (slot.IsEmpty)
            {
                return string.Empty;
            }
            string joined = string.Empty;
            foreach (KeybindingKeyRef reference in slot.Refs)
            {
                string label = source.Label(reference);
                if (string.IsNullOrEmpty(label))
                {
                    // An empty label is skipped without leaving a gap, so a slot reading "A" and
                    // an empty "B" shows just "A" with no dangling separator.
                    continue;
                }
                joined = joined.Length == 0 ? label : joined + SlotSeparator + label;
            }
            return joined;
        }
    }
}
