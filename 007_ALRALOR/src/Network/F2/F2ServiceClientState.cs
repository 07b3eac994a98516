/*
 * Keeps the client's side of a quote-then-confirm service exchange. Request throttles quotes to
 * one per half second and skips them while the input fingerprint is unchanged and a quote is held.
 * Receive(quote) accepts only the reply to the latest request id. Confirm builds a pending confirm
 * that keeps being returned unchanged until a result with the same request id and operation number
 * arrives. Choosing a repair item starts a one-line re-quote that confirms automatically only when
 * the server's line matches the chosen one exactly. Changed fires after each visible state change.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.F2
{
    /// <summary>Stable-input quote cadence, stale-response rejection and pending-operation semantics.</summary>
    public sealed class F2ServiceClientState
    {
        /// <summary>
        /// Id of the only request whose reply is accepted; 0 means none.
        /// </summary>
        private ulong request;
        /// <summary>
        /// This counter is static and incremented through Interlocked, so request ids are unique
        /// across all instances in the process.
        /// </summary>
        private static long nextRequest;
        /// <summary>
        /// Time before which Request returns null.
        /// </summary>
        private double nextQuote;
        private string input;
        /// <summary>
        /// Copy of the quote line chosen for repair. While it is set, SelectingRepair is true.
        /// </summary>
        private ShipServiceLineProto repairLine;
        public ShipServiceQuoteProto Quote { get; private set; }
        public ShipServiceConfirmProto Pending { get; private set; }
        public bool PriceChanged { get; private set; }
        public event Action Changed;
        public void Reset()
        { Quote = null; Pending = null; repairLine = null; request = 0; input = null; nextQuote = 0; Notice = ""; PriceChanged = false; Changed?.Invoke(); }
        public ShipServiceQuoteRequestProto Request(ShipServiceKindProto kind, string fingerprint, double now, string[] repairs = null)
        {
            // No quoting while an operation is pending, while a price change awaits review, or
            // before the throttle time.
            if (Pending != null || PriceChanged || now < nextQuote) return null;
            // During repair selection the same request id is re-sent, so a late reply to the
            // earlier send still matches.
            if (SelectingRepair) { nextQuote = now + .5; return RepairRequest(); }
            // The throttle time is left untouched here, so a changed fingerprint can be quoted at
            // once.
            if (input == fingerprint && Quote != null) return null;
            input = fingerprint; nextQuote = now + .5;
            // Replacing `request` makes Receive drop any replies to older requests.
            ShipServiceQuoteRequestProto result = new ShipServiceQuoteRequestProto { RequestId = request = (ulong)Interlocked.Increment(ref nextRequest), Kind = kind };
            if (repairs != null) result.RepairItems.AddRange(repairs);
            return result;
        }
        public ShipServiceQuoteRequestProto RequestRepairItem(string item, double now = 0)
        {
            // Works only from a held repair quote, when nothing is pending and no other selection
            // is running.
            if (Pending != null || SelectingRepair || Quote?.Kind != ShipServiceKindProto.ShipServiceKindRepair) return null;
            ShipServiceLineProto line = Quote.Lines.FirstOrDefault(value => value.ItemId == item);
            if (line == null) return null;
            // The line is cloned so the later Equals check compares against the line as it was
            // chosen.
            repairLine = line.Clone(); PriceChanged = false;
            request = (ulong)Interlocked.Increment(ref nextRequest);
            nextQuote = now + .5;
            Notice = "Checking repair price…";
            Changed?.Invoke();
            return RepairRequest();
        }
        private ShipServiceQuoteRequestProto RepairRequest()
            => new ShipServiceQuoteRequestProto
            {
                RequestId = request,
                Kind = ShipServiceKindProto.ShipServiceKindRepair,
                RepairItems = { repairLine.ItemId }
            };
        public ShipServiceConfirmProto Receive(ShipServiceQuoteProto quote)
        {
            // Stale replies, and any reply arriving while a confirm is pending, are ignored.
            if (quote.RequestId != request || Pending != null) return null;
            if (repairLine != null)
            {
                ShipServiceLineProto confirmed = repairLine; repairLine = null;
                // Confirms automatically only when the re-quote is OK, is a repair, has exactly
                // one line equal to the chosen line, and totals that line's credits.
                if (quote.Ok && quote.Kind == ShipServiceKindProto.ShipServiceKindRepair && quote.Lines.Count == 1 && quote.Lines[0].Equals(confirmed) && quote.TotalCredits == confirmed.Credits)
                {
                    Quote = quote.Clone();
                    Pending = new ShipServiceConfirmProto { RequestId = quote.RequestId, OperationNumber = quote.OperationNumber, QuoteDigest = quote.Digest, Kind = quote.Kind };
                    Pending.RepairItems.Add(confirmed.ItemId); PriceChanged = false; Notice = "Pending — retry sends the same operation"; Changed?.Invoke(); return Pending.Clone();
                }
                // On a mismatch the quote is kept only for insufficient funds, so it can still be
                // shown. The request id, fingerprint and throttle are cleared so the next Request
                // fetches a fresh quote.
                Quote = !quote.Ok && quote.Reason == "insufficient_funds" ? quote.Clone() : null; request = 0; input = null; nextQuote = 0; PriceChanged = false;
                Notice = quote.Ok ? "Price changed — review and repair again" : Reason(quote.Reason); Changed?.Invoke(); return null;
            }
            // A plain quote is stored even when not OK, so its reason can be shown.
            Quote = quote.Clone(); Notice = quote.Ok ? "" : Reason(quote.Reason); Changed?.Invoke(); return null;
        }
        public ShipServiceConfirmProto Confirm(string[] repairs = null)
        {
            // Repeated calls return the same operation number and digest, which makes the confirm
            // safe to resend.
            if (Pending != null) return Pending.Clone();
            if (SelectingRepair) return null;
            if (Quote?.Ok != true) return null;
            Pending = new ShipServiceConfirmProto { RequestId = Quote.RequestId, OperationNumber = Quote.OperationNumber, QuoteDigest = Quote.Digest, Kind = Quote.Kind };
            if (repairs != null) Pending.RepairItems.AddRange(repairs);
            PriceChanged = false; Notice = "Pending — retry sends the same operation"; Changed?.Invoke(); return Pending.Clone();
        }
        public void Receive(ShipServiceResultProto result)
        {
            // Results for any other request or operation are ignored.
            if (Pending == null || result.RequestId != Pending.RequestId || result.OperationNumber != Pending.OperationNumber) return;
            bool repair = Pending.RepairItems.Count > 0;
            Pending = null; input = null; nextQuote = 0;
            // A repair result clears the quote. Other results adopt the server's fresh quote, if
            // one is sent.
            Quote = repair ? null : result.FreshQuote?.Clone();
            // While set, PriceChanged blocks Request. Confirm can still act on the fresh quote.
            PriceChanged = !repair && result.Reason == "quote_changed";
            // Adopting the fresh quote's id lets a reply carrying that id still be accepted.
            if (Quote != null) request = Quote.RequestId; else request = 0;
            Notice = result.Reason == "quote_changed" ? "Price changed — review and confirm again" :
                     result.Status == ShipServiceStatusProto.ShipServiceStatusRefused ? Reason(result.Reason) : "Service completed";
            Changed?.Invoke();
        }
        /// <summary>
        /// Turns codes into readable text; for example, "quote_changed" becomes "quote changed".
        /// </summary>
        public static string Reason(string reason) => reason == "insufficient_funds" ? "Insufficient funds" : string.IsNullOrEmpty(reason) ? "Service unavailable" : reason.Replace('_', ' ').Replace('-', ' ');
        public static string LineText(ShipServiceKindProto kind, ShipServiceLineProto line, F2ShipDescriptorProto descriptor)
        {
            // Charge uses the descriptor's charge capacity, and refuel uses the capacity of the
            // resource with the line's id. Hull repair uses line.After, so "after" always reads
            // 100%. Other repairs use 1, so their values are read as fractions.
            double capacity = kind switch { ShipServiceKindProto.ShipServiceKindCharge => descriptor?.ChargeCapacityJ ?? 0, ShipServiceKindProto.ShipServiceKindRefuel => descriptor?.Resources.FirstOrDefault(r => r.Id == line.ItemId)?.CapacityKg ?? 0, _ => line.ItemId == "hull" ? line.After : 1 };
            string label = kind == ShipServiceKindProto.ShipServiceKindCharge ? "Charge" : kind == ShipServiceKindProto.ShipServiceKindRefuel ? "Fuel" : "Hull";
            // A module repair is labelled by the module's index in the descriptor, or "Module"
            // when the id is not found.
            if (kind == ShipServiceKindProto.ShipServiceKindRepair && line.ItemId != "hull") { int index = descriptor == null ? -1 : descriptor.Modules.ToList().FindIndex(m => m.Id == line.ItemId); label = index >= 0 ? F2ModulePanelBinding.ModuleName(descriptor, index) : "Module"; }
            // A "before" value below capacity is capped at 99%, so an almost-full tank never reads
            // 100%. For example, 995 of 1000 gives ceil(99.5) = 100, shown as 99. The 1e-9 keeps
            // exact values from rounding up, and a capacity of 0 or less shows "—".
            string Percent(double value, bool beforePurchase) => capacity <= 0 ? "—" : Math.Min(beforePurchase && value < capacity ? 99 : 100, Math.Ceiling(Math.Max(0, value) * 100 / capacity - 1e-9)).ToString("0", CultureInfo.InvariantCulture) + "%";
            string before = Percent(line.Before, true), after = Percent(line.After, false);
            // For example, a refuel line might read "Fuel 40% → 100% · +60 kg · 120 cr".
            return label + (kind == ShipServiceKindProto.ShipServiceKindRepair ? " · " : " ") + before + " → " + after +
                   (kind == ShipServiceKindProto.ShipServiceKindRefuel ? " · +" + line.Units.ToString(CultureInfo.InvariantCulture) + " kg" : "") +
                   " · " + line.Credits.ToString(CultureInfo.InvariantCulture) + " cr";
        }
        public bool SelectingRepair => repairLine != null;
        public string Notice { get; private set; } = "";
    }
}
