namespace ALRALOR.Network.Signals
{
    using System.Globalization;
    using ALRALOR.Network.Contract;

    /// Terse toast descriptions for the accepted ActionRejected reasons
    /// in 0.16.3 DockingRequest.cs / ContractRequest.cs: the station-side
    /// rejections and the contract refusal reasons. The reason keys stay
    /// wire contract.
    public static class ActionRejectionText
    {
        /// Shown when a rejection carries no recognizable reason.
        public const string GenericMessage = "Request rejected";

        /// <summary>
        /// Null and empty reasons give the generic text. Unlisted reasons go to the contract table,
        /// and its own generic text is mapped back to this one so only one generic wording appears.
        /// </summary>
        public static string ForReason(string reason)
        {
            switch (reason)
            {
                case null:
                case "":
                    return GenericMessage;
                case "speed_too_high":
                    return "Too fast to dock — slow down";
                case "not_in_dock_zone":
                    return "Too far to dock — move closer";
                case "unknown_station":
                    return "Station not found";
                case "invalid_state":
                    return "Docking is not possible right now";
                case "restoration_required":
                    return "This station must be restored first";
                case "not_docked":
                    return "Not docked";
                // 0.24.E reject texts (W6-05.REQ-09): one truthful line per observed
                // cause, so the player reads why the deliver toast fired.
                case "invalid_amount":
                    return "Nothing to contribute";
                case "project_not_available":
                    return "This project does not accept contributions";
                case "resource_unavailable":
                    return "This resource cannot be contributed";
                case "insufficient_credits":
                    return "Not enough credits";
                // 0.26.1: the P05 trust gate (BlockerCode ord 7/9/10) at the shared
                // interface. The refusal is un-spent (credits charge after every
                // refusable branch), so these name a true cause with no debit to
                // reverse — the toast never reads as a charge.
                case "not_ready":
                    return "The project is not ready to launch";
                // 0.30.C: the pre-event source-mint in-sector/range reasons
                // (wrong_sector is live; out_of_range keeps its 0.27.11 text).
                case "unknown_project":
                    return "Unknown project";
                case "wrong_sector":
                    return "The project is in another sector";
                case "out_of_range":
                    return "Move closer to the object";
                case "save_failed":
                    return "Progress could not be saved — try again";
                // This matches ContractAcceptSignal.NotSentReason only through the identical
                // literal, so both constants must change together.
                case NotSentReason:
                    return NoConnectionMessage;
                default:
                    var text = ContractRejection.ToToast(reason);
                    return text == "Request rejected by server" ? GenericMessage : text;
            }
        }

        /// The ActionRejected reason for a request that could not be sent at all
        /// (W6-05.REQ-09, plan EC-W6-05-03): disconnected, or a send fault.
        public const string NotSentReason = "not_sent";

        /// Observable toast text when the request was never sent — never the
        /// context-free generic, never a deliver-success wording for a non-send.
        public const string NoConnectionMessage = "No connection — request not sent";

        /// WorldAction request names for 0.16.3 §4 kinds (0.21.B.3): the raw
        /// request kind → WorldAction.request_name carried in the world event
        /// (the wire envelope already carries the kind; WorldAction is the
        /// query surface).
        public static string KindName(uint requestKind)
        {
            // Kinds 5 to 9, 11 and 12 are mapped to names. Every other kind is returned as its
            // decimal number, so a new kind still produces a stable name.
            switch (requestKind)
            {
                case 5: return "accept";
                case 6: return "abandon";
                case 7: return "deliver";
                case 8: return "dock";
                case 9: return "undock";
                case 11: return "contribute";
                // 0.30.C: launch is a request kind in its own right.
                case 12: return "launch";
                // The invariant culture keeps the numeric fallback free of locale-specific digits.
                default: return requestKind.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
