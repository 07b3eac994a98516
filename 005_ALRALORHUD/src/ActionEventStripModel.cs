using System;
using System.Globalization;
using ALRALOR.Network.Contract;
using ALRALOR.Network.Signals;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Pure tier-two user-action event strip policy plus injected frame-attempt stages.
    /// It never reads the link or restoration report; callers explicitly clear
    /// dependent attempts whenever their named source becomes absent, terminal,
    /// or docked. Existing stages may persist through transient deltas; a newly
    /// visible stage creates no diagnostics or durable history.
    /// </summary>
    public sealed class ActionEventStripModel
    {
        public const string CollisionText = "Collision";
        /// <summary>Terminal stage shown when a contract failed because it expired.</summary>
        public const string ContractFailedExpiredText = "Contract failed — time ran out";
        public const string ContractFailedText = "Contract failed";
        public const string UnnamedProject = "project";
        private const string ExpiredReason = "expired";

        private readonly Hud22AttentionModel attention = new Hud22AttentionModel();
        private string warningText;

        public void Observe(
            PlayerActionEvent evt,
            double nowSec,
            bool docked,
            Func<int, string> projectName = null)
        {
            // Events that arrive while docked are dropped outright rather than queued, so nothing
            // from the docked period shows after undocking.
            if (docked)
            {
                return;
            }

            // Only F2 stage frames are flagged as stages here; the other stage-frame kinds pass
            // false, and every entry holds for 3 seconds.
            attention.Observe(
                TextFor(evt, projectName),
                Hud22AttentionModel.Priority(evt.F2Stage),
                evt.Kind == PlayerActionKind.F2Transition,
                nowSec,
                3d);
        }

        /// <summary>Positive visibility signal for a local-only warning stage.</summary>
        public void ObserveWarning(string text, double nowSec, bool docked)
        {
            if (docked || string.IsNullOrEmpty(text))
            {
                return;
            }
            attention.Observe(
                text,
                Hud22AttentionModel.Priority(0),
                false,
                nowSec,
                3d);
            // Recorded only after the observation is accepted, so a docked or empty warning never
            // changes which text paints as a warning.
            warningText = text;
        }

        public string VisibleText(double nowSec)
        {
            return attention.Visible(nowSec);
        }

        /// <summary>
        /// Whether the visible stage is a client-only warning. The flag is
        /// model state, derived from the positive observation, never inferred
        /// from signal absence, so a server stage that reuses an identical
        /// text never paints the warning amber.
        /// </summary>
        public bool VisibleIsWarning(double nowSec)
        {
            var visible = attention.Visible(nowSec);
            // Reference equality is not required here; any visible text equal to the last warning
            // reads as a warning, and a null visible text is never a warning even after Reset
            // clears warningText.
            return visible != null && visible == warningText;
        }

        public void Reset()
        {
            attention.Reset();
            warningText = null;
        }

        /// <summary>Installs or clears an explicitly identified read-field source.</summary>
        public void SetPersistent(string text)
        {
            attention.SetPersistent(text);
        }

        /// <summary>Clears every existing stage when its named source terminates.</summary>
        public void ClearStages()
        {
            attention.ClearStages();
        }

        public static string TextFor(PlayerActionEvent evt, Func<int, string> projectName = null)
        {
            switch (evt.Kind)
            {
                case PlayerActionKind.F2Transition:
                case PlayerActionKind.ScanStageFrame:
                case PlayerActionKind.RemediationStageFrame:
                case PlayerActionKind.ProjectStallCutoffFrame:
                case PlayerActionKind.RestorationDecayStageFrame:
                    // Stage frames show the server reason code verbatim; an empty or null code
                    // passes through unchanged.
                    return evt.ReasonCode;
                case PlayerActionKind.Collision:
                    return CollisionText;
                case PlayerActionKind.ActionRejected:
                    return ActionRejectionText.ForReason(evt.ReasonCode);
                case PlayerActionKind.ContractFailed:
                    return evt.ReasonCode == ExpiredReason
                        ? ContractFailedExpiredText
                        : ContractFailedText;
                case PlayerActionKind.ProjectContribution:
                    return Contribution(evt, projectName);
                // Unlisted kinds yield null, which the attention model receives as the text to
                // observe.
                default:
                    return null;
            }
        }

        private static string Contribution(PlayerActionEvent evt, Func<int, string> projectName)
        {
            // A missing lookup, a null result or whitespace all fall back to the generic project
            // word.
            var name = projectName?.Invoke(evt.ProjectId) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = UnnamedProject;
            }
            // Only the exact resource id "credits" gets currency formatting; anything else prints
            // as, for example, "5 ore".
            var amount = evt.ResourceId == "credits"
                ? ContractFormat.Credits(evt.Amount)
                : evt.Amount.ToString(CultureInfo.InvariantCulture) + " " + evt.ResourceId;
            // Produces a line such as "−5 ore → project", with a minus sign and an arrow.
            return "−" + amount + " → " + name;
        }
    }
}
