/*
 * Immutable value types that describe what an object-interaction HUD displays for one target. Each
 * constructor turns null strings into empty strings, so a constructed value never holds a null
 * label or text. ObjectInteractionHudState is one snapshot that gathers detail rows, dock rows and
 * a primary action along with text fields and flags. Its incoming sequences are copied into new
 * lists and exposed read-only, so later changes to a caller's list do not reach the snapshot. The
 * shared Hidden instance stands for the no-target case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// A default instance, such as the one ObjectInteractionHudState receives when no primary
    /// action is passed, skips the constructor: Kind is the enum's zero value, Label and RailVerb
    /// are null, and Enabled is false.
    /// </summary>
    public readonly struct ObjectInteractionHudPrimaryAction
    {
        public ObjectInteractionHudAction Kind { get; }
        public string Label { get; }
        public string RailVerb { get; }
        public bool Enabled { get; }

        public ObjectInteractionHudPrimaryAction(
            ObjectInteractionHudAction kind,
            string label,
            string railVerb,
            bool enabled)
        {
            Kind = kind;
            // Only values built through this constructor get the empty-string guarantee for Label
            // and RailVerb.
            Label = label ?? string.Empty;
            RailVerb = railVerb ?? string.Empty;
            Enabled = enabled;
        }
    }

    /// <summary>
    /// A default instance skips the constructor: Label and Value are null, Progress is null, Tone is
    /// the enum's zero value and IsHeading is false.
    /// </summary>
    public readonly struct ObjectInteractionHudRow
    {
        public string Label { get; }
        public string Value { get; }
        public ObjectInteractionHudTone Tone { get; }
        /// <summary>
        /// Null means the row carries no progress value; no range is enforced here.
        /// </summary>
        public float? Progress { get; }
        public bool IsHeading { get; }

        public ObjectInteractionHudRow(string label, string value, ObjectInteractionHudTone tone,
            float? progress = null, bool isHeading = false)
        {
            Label = label ?? string.Empty;
            Value = value ?? string.Empty;
            Tone = tone;
            Progress = progress;
            IsHeading = isHeading;
        }
    }

    /// <summary>
    /// Pairs a rule with its current value and whether that rule is met; as with the other structs,
    /// a default instance leaves Rule and Current null.
    /// </summary>
    public readonly struct ObjectInteractionHudDockRow
    {
        public string Rule { get; }
        public string Current { get; }
        public bool Met { get; }
        public bool Informational { get; }

        public ObjectInteractionHudDockRow(
            string rule,
            string current,
            bool met,
            bool neutral = false)
        {
            Rule = rule ?? string.Empty;
            Current = current ?? string.Empty;
            Met = met;
            // The parameter is named neutral but is stored as Informational, and it is independent
            // of Met.
            Informational = neutral;
        }
    }

    public sealed class ObjectInteractionHudState
    {
        /// <summary>
        /// One shared instance with visible false and no rows; the remaining fields take the
        /// constructor defaults, so Tone is Work, ContactIdentified is true, and Closing and Eta
        /// are "—".
        /// </summary>
        public static ObjectInteractionHudState Hidden { get; } = new ObjectInteractionHudState(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            Array.Empty<ObjectInteractionHudRow>(),
            visible: false);

        public string TargetKey { get; }
        public bool Visible { get; }
        public string Title { get; }
        public string CompactTitle { get; }
        public string Subtitle { get; }
        public string Distance { get; }
        public string Closing { get; }
        public string Eta { get; }
        public string Status { get; }
        public string Hint { get; }
        public string Advisory { get; }
        public string Footer { get; }
        public bool FooterIsInformation { get; }
        public ObjectInteractionHudTone Tone { get; }
        public bool ContactIdentified { get; }
        public ReadOnlyCollection<ObjectInteractionHudRow> Rows { get; }
        public ObjectInteractionHudPrimaryAction PrimaryAction { get; }
        public bool Pending { get; }
        public string SecondaryActionLabel { get; }
        public string SecondaryReason { get; }
        public bool ShowCollapsedControls { get; }
        public Vector2? ContactPosition { get; }
        public bool HintHighlighted { get; }
        public bool AdvisoryOnRail { get; }
        public ReadOnlyCollection<ObjectInteractionHudDockRow> DockRows { get; }

        public ObjectInteractionHudState(
            string targetKey,
            string title,
            string compactTitle,
            string subtitle,
            string distance,
            string status,
            IEnumerable<ObjectInteractionHudRow> rows,
            ObjectInteractionHudPrimaryAction primaryAction = default,
            ObjectInteractionHudTone tone = ObjectInteractionHudTone.Work,
            string hint = "",
            string footer = "",
            bool pending = false,
            string secondaryActionLabel = "",
            string secondaryReason = "",
            bool showCollapsedControls = false,
            bool contactIdentified = true,
            bool visible = true,
            Vector2? contactPosition = null,
            string advisory = "",
            bool hintHighlighted = false,
            bool advisoryOnRail = false,
            IEnumerable<ObjectInteractionHudDockRow> dockRows = null,
            string closing = "—",
            string eta = "—",
            bool footerIsInformation = false)
        {
            // The null check and the copy mean each collection is enumerated once, at
            // construction, and a null argument yields an empty collection.
            DockRows = new List<ObjectInteractionHudDockRow>(
                dockRows ?? Array.Empty<ObjectInteractionHudDockRow>()).AsReadOnly();
            TargetKey = targetKey ?? string.Empty;
            Advisory = advisory ?? string.Empty;
            Title = title ?? string.Empty;
            CompactTitle = compactTitle ?? string.Empty;
            Subtitle = subtitle ?? string.Empty;
            Distance = distance ?? string.Empty;
            // Unlike the other strings, Closing and Eta map both null and "" to "—"; for example,
            // closing "" is stored as "—", while subtitle "" stays "".
            Closing = string.IsNullOrEmpty(closing) ? "—" : closing;
            Eta = string.IsNullOrEmpty(eta) ? "—" : eta;
            Status = status ?? string.Empty;
            Rows = new List<ObjectInteractionHudRow>(rows ?? Array.Empty<ObjectInteractionHudRow>()).AsReadOnly();
            // Stored as given, so the default-struct case described on the primary action type
            // passes through unchanged.
            PrimaryAction = primaryAction;
            Tone = tone;
            Hint = hint ?? string.Empty;
            Footer = footer ?? string.Empty;
            FooterIsInformation = footerIsInformation;
            Pending = pending;
            SecondaryActionLabel = secondaryActionLabel ?? string.Empty;
            SecondaryReason = secondaryReason ?? string.Empty;
            ShowCollapsedControls = showCollapsedControls;
            ContactIdentified = contactIdentified;
            ContactPosition = contactPosition;
            HintHighlighted = hintHighlighted;
            // Reads the normalized Advisory set earlier, so that assignment must come first. For
            // example, advisoryOnRail true with advisory null gives Advisory "" and AdvisoryOnRail
            // false.
            AdvisoryOnRail = advisoryOnRail && !string.IsNullOrEmpty(Advisory);
            Visible = visible;
        }
    }
}
