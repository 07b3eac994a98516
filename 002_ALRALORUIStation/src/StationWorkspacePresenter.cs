/*
 * Drives the station workspace panel: one scroll list whose cards show fleet ships, fuel and
 * charge or repair services, restoration projects, or contracts, depending on the section passed
 * to Render. Each Render builds an ordered list of CardBinding objects, reusing bindings found by
 * id and creating new cards from templates. ReconcileCards then releases stale cards and inserts
 * or moves containers so the list matches that order. Per-section ListState keeps the selected id
 * and scroll offset across re-renders, and pendingScroll holds a scroll restore until the list
 * reports new geometry. Most button and selection handlers change a field and call Render again
 * with the stored arguments, so Render must have run once before they fire; service quotes,
 * insurance and trip reserve also need the source given to SetF2Source.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ALRALOR.Network;
using ALRALOR.Network.Contract;
using ALRALOR.Network.F2;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Project;
using ALRALOR.Network.Session;
using ALRALOR.Network.Station;
using ALRALOR.Network.World;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Owns every card binding and its event registrations; Dispose removes the list control
    /// callbacks and releases all cards.
    /// </summary>
    internal sealed class StationWorkspacePresenter : IDisposable
    {
        /// <summary>
        /// Shown only after a snapshot arrives, in the docked contracts section, when there is no
        /// active contract and no available ones.
        /// </summary>
        const string EmptyContractsMessage =
            "No one is hiring a hauler right now. Check back later.";

        /// <summary>
        /// Shown only in the projects section of the public world mode when the session holds no
        /// restoration projects.
        /// </summary>
        const string EmptyPublicProjectsMessage =
            "In the shared world, the routes are already restored. Projects are available in your Personal world.";

        readonly ScrollView list;
        readonly Label title;
        readonly Label emptyState;
        readonly VisualElement controls;
        readonly Button shipFilter;
        readonly Label shipCheck;
        readonly Button paymentSort;
        readonly Button deadlineSort;
        readonly Button distanceSort;
        readonly Button previous;
        readonly Button next;
        readonly Label position;
        readonly VisualTreeAsset cardFrameTemplate;
        readonly VisualTreeAsset contractTemplate;
        readonly VisualTreeAsset projectTemplate;
        readonly VisualTreeAsset fleetTemplate;
        readonly VisualTreeAsset serviceTemplate;
        /// <summary>
        /// When false and not in open space, the fleet section lists only ships docked at the
        /// current station in the current sector; the filter button toggles it and FocusFleetShip
        /// sets it.
        /// </summary>
        bool fleetAll;
        /// <summary>
        /// Instance id of the ship whose insurance replacement is waiting for a second click; an
        /// empty string means no question is open.
        /// </summary>
        string confirmingInsurance = "";
        FleetPreparationState preparation;
        readonly VisualTreeAsset requirementTemplate;
        /// <summary>
        /// Rebuilt on every Render from the contract cards shown; RefreshDeadlines walks it to
        /// update countdown labels between renders.
        /// </summary>
        readonly List<DeadlineBinding> deadlines = new List<DeadlineBinding>();
        /// <summary>
        /// Holds the bindings in list order once ReconcileCards has run; selection indexes refer to
        /// this order.
        /// </summary>
        readonly List<CardBinding> cards = new List<CardBinding>();
        /// <summary>
        /// Fuel and charge and repair have no state of their own: the State property maps them to
        /// contractsState.
        /// </summary>
        readonly ListState fleetState = new ListState();
        readonly ListState contractsState = new ListState();
        readonly ListState projectsState = new ListState();
        PlayerSessionStore session;
        RenderSnapshotStore renderStore;
        /// <summary>
        /// These stored Render arguments let handlers call Render again with the same inputs after
        /// a local change.
        /// </summary>
        StationSectionKey activeSection;
        bool hasRendered;
        bool openSpaceMode;
        GameWorldMode? worldMode;
        Vector2? shipPosition;
        bool onlyFitting;
        ContractSortKey sort;
        /// <summary>
        /// Set when cards are created, removed, inserted or change size-affecting classes; Render
        /// then defers the scroll restore to the next geometry change.
        /// </summary>
        bool contentLayoutChanged;
        /// <summary>
        /// Scroll offset to apply once layout settles; cleared by paging or by scrolling a card
        /// into view so it does not override them.
        /// </summary>
        Vector2? pendingScroll;
        /// <summary>
        /// Last preparation overlay target, so a ship is focused only when the target changes to a
        /// new non-empty id.
        /// </summary>
        string preparationTarget = string.Empty;
        public event Action<string> FleetSwitchRequested;
        public event Action<string> FleetShowRequested;
        public event Action FleetPreparationRetryRequested;
        public event Action FleetPreparationCancelRequested;
        NetworkBootstrap f2Source;
        internal void SetF2Source(NetworkBootstrap source) => f2Source = source;
        /// <summary>
        /// Services of the station matching both the current sector and the session station id;
        /// null when session, directory, render store or a matching station is absent.
        /// </summary>
        StationServicesProto Services => session?.WorldDirectory?.Stations
            .FirstOrDefault(s => (long)s.SectorId == renderStore?.CurrentSectorId &&
               s.StationId == session.StationIdOrZero)?.Services;

        /// <summary>
        /// Adds one service card per kind: kind 3 for the repair section, kinds 1 and 2 for fuel
        /// and charge; each kind reads its client state from F2Services at index kind - 1.
        /// </summary>
        void RenderServices(List<CardBinding> result)
        {
            // Without an F2 control context no service card is added, so the section renders
            // empty.
            if (f2Source?.LocalControlContext?.F2 == null) return;
            var kinds = activeSection == StationSectionKey.Repair
                ? new[] { 3 } : new[] { 1, 2 };
            foreach (var kind in kinds)
            {
                // A fixed id per kind, for example kind 2 gives 1000002, so the same card binding
                // is found again on the next render.
                var id = 1000000 + kind;
                var binding = cards.Find(c => c.Id == id);
                if (binding == null)
                {
                    var container = CreateCard(serviceTemplate, "ServiceCard", "service-card");
                    binding = RegisterCard(container,
                        container.Q("ServiceCard"), id, container.Q<Button>("ServiceConfirm"));
                    binding.Activate = () => ConfirmService(kind);
                }
                var state = f2Source.F2Services[kind - 1];
                var readout = f2Source.F2Readout;
                // Charge needs the station to offer electric charge, repair a positive repair
                // generation, and fuel any ship resource id that is listed among the station fuel
                // species.
                var hasOffer = Services != null &&
                    (kind == 2 ? Services.ChargeElectric :
                     kind == 3 ? Services.RepairGeneration > 0 :
                     readout.Descriptor?.Resources.Any(r =>
                        Services.FuelSpecies.Contains(r.Id)) == true);
                // Joins kind, active ship, credits, fuel and energy fractions, module bars and
                // actions, and hull health into one key handed to the quote request.
                var contextKey = kind + ":" + session?.ActiveShipInstanceId + ":" +
                    session?.Wallet.CreditsBalance + ":" + readout.FuelFraction + ":" +
                    readout.EnergyFraction + ":" +
                    string.Join(",", readout.Readout?.Modules.Select(m =>
                        m.BarPercent + "/" + m.Action) ?? Array.Empty<string>()) + ":" +
                    session?.Fleet.FirstOrDefault(s =>
                        s.ShipInstanceId == session.ActiveShipInstanceId)?.Health;
                if (hasOffer)
                {
                    // A quote request is built only when the station offers the service; it is
                    // sent only when Request returns one and a transport exists.
                    var request = state.Request((ShipServiceKindProto)kind, contextKey,
                        Time.realtimeSinceStartupAsDouble, null);
                    if (request != null && f2Source.Transport != null)
                        f2Source.Transport.SendShipServiceQuote(request);
                }
                var card = binding.Container;
                var quote = state.Quote;
                card.Q<Label>("ServiceTitle").text =
                    kind == 1 ? "FUEL" : kind == 2 ? "CHARGE" : "REPAIR";
                var price = card.Q<Label>("ServicePrice");
                // A refused quote for insufficient funds with a positive total still shows its
                // price, marked by a class, instead of a dash.
                var insufficient = hasOffer && quote?.Ok == false &&
                    quote.Reason == "insufficient_funds" &&
                    quote.TotalCredits > 0;
                // An accepted quote totalling 120 shows "120 cr"; no offer, no quote or any other
                // refusal shows a dash.
                price.text = !hasOffer ? "—" :
                    (quote?.Ok == true || insufficient) ?
                    $"{quote.TotalCredits.ToString(
                        CultureInfo.InvariantCulture)} cr" : "—";
                price.EnableInClassList(
                    "service-price--insufficient",
                    insufficient);
                // Without an offer the notice says so; otherwise it is the state notice, with a
                // suffix when the quote covers only part of a refill.
                card.Q<Label>("ServiceNotice").text = !hasOffer ? "Not offered here" :
                    state.Notice + (quote?.Partial == true ?
                        " · Partial: available credits do not cover a full refill" : "");
                // The card is highlighted while the state reports a price change.
                card.EnableInClassList(
                    "station-card--focused", state.PriceChanged);
                var lines = card.Q<VisualElement>("ServiceLines");
                // Quote lines are rebuilt from scratch each render; for repair each line also gets
                // its own REPAIR button for that item.
                lines.Clear();
                if (quote != null) foreach (var line in quote.Lines)
                {
                    var text = F2ServiceClientState.LineText(
                        (ShipServiceKindProto)kind, line,
                        readout.Descriptor);
                    var label = new Label(text);
                    label.AddToClassList("station-card__data");
                    lines.Add(label);
                    if (kind == 3)
                    {
                        // Copied into a local so each button's closure keeps its own line's item
                        // id.
                        var item = line.ItemId;
                        var repair = new Button(() => RepairItem(item))
                        { text = "REPAIR" };
                        repair.AddToClassList("station-action");
                        // Per-item repair is blocked while a request is pending or a repair
                        // selection is in progress.
                        repair.SetEnabled(hasOffer && state.Pending == null &&
                            !state.SelectingRepair);
                        lines.Add(repair);
                    }
                }
                // A pending request turns the main button into RETRY, and it stays enabled then
                // even without an accepted quote.
                binding.ActionButton.text = state.Pending != null ? "RETRY" :
                    kind == 1 ? "REFUEL" : kind == 2 ? "CHARGE" : "REPAIR ALL";
                binding.ActionButton.SetEnabled(hasOffer &&
                    !state.SelectingRepair &&
                    (quote?.Ok == true || state.Pending != null));
                binding.PrimaryHint = binding.ActionButton.text;
                result.Add(binding);
            }
        }

        /// <summary>
        /// Shows or hides the trip reserve line on a contract card and, when enough data exists,
        /// replaces the placeholder text with an estimate for the flight to the contract
        /// destination.
        /// </summary>
        void UpdateTripReserve(CardBinding binding, ContractCardRow row)
        {
            var label = binding.Container.Q<Label>("TripReserve");
            var visible = f2Source?.LocalControlContext?.F2 != null;
            if (label == null) return;
            Display(label, visible);
            if (!visible) return;
            var readout = f2Source.F2Readout; var descriptor = readout.Descriptor;
            var ttx = f2Source.LocalMassShipTtx ?? f2Source.Resolver?.ShipTtx;
            var card = session?.AvailableContracts.FirstOrDefault(c => c.ContractId == row.ContractId);
            // Destination comes from the active contract for the active card and from the matching
            // available contract otherwise; 0 when neither is found.
            var sector = row.IsActive ? session?.ActiveContract?.DestinationSectorId ?? 0 : card?.DestinationSectorId ?? 0;
            var station = row.IsActive ? session?.ActiveContract?.DestinationStationId ?? 0 : card?.DestinationStationId ?? 0;
            var target = session?.WorldDirectory?.Stations.FirstOrDefault(s => s.SectorId == sector && s.StationId == station);
            // Refuel at destination is reported when the destination station lists a fuel species
            // matching any of the ship resource ids.
            var refuel = target?.Services != null && descriptor != null &&
                descriptor.Resources.Any(r => target.Services.FuelSpecies.Contains(r.Id));
            var text = "Fuel: — · " + (refuel ? "refuel at destination" : "no refuel at destination");
            var distance = DistanceOf(row.ContractId, row.IsActive); var coefficients = F2TripWire.Coefficients(descriptor, ttx);
            // The estimate needs a ready readout, coefficients, a known distance, a positive mass
            // and a positive forward speed limit; otherwise the placeholder text stays.
            if (readout.State == F2ReadoutState.Ready && coefficients != null && distance.HasValue &&
                f2Source.LocalMassKg > 0 && ttx != null && ttx.FlightAssist?.SpeedLimitForwardMps is > 0)
            {
                // Fuel is the sum of all tank masses in kilograms, as doubles.
                var fuel = readout.Readout.FuelKg.Sum(x => (double)x);
                var reserve = F2TripReserveEstimate.Estimate(coefficients,
                    fuel, f2Source.LocalMassKg,
                    distance.Value, ttx.FlightAssist.SpeedLimitForwardMps, readout.Readout.ChargeJ);
                text = ContractsScreenViewModel.TripReserveText(fuel, reserve, refuel);
            }
            label.text = text;
        }
        /// <summary>
        /// Sends an item repair request through the repair state at index 2 (kind 3), then
        /// re-renders so the card reflects the new state.
        /// </summary>
        void RepairItem(string item)
        {
            if (f2Source?.Transport == null) return;
            var request = f2Source.F2Services[2].RequestRepairItem(item,
                Time.realtimeSinceStartupAsDouble);
            if (request != null) f2Source.Transport.SendShipServiceQuote(request);
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
        }
        /// <summary>
        /// Confirms the current quote of the given kind and re-renders; a null request from Confirm
        /// sends nothing.
        /// </summary>
        void ConfirmService(int kind)
        {
            if (f2Source?.Transport == null) return;
            var request = f2Source.F2Services[kind - 1].Confirm();
            if (request != null) f2Source.Transport.SendShipServiceConfirm(request);
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
        }
        /// <summary>
        /// Fills the F2 area of a fleet card: fuel, energy and temperature, a status line, and the
        /// two-step insurance replacement question.
        /// </summary>
        void UpdateFleetF2(CardBinding binding, FleetShipProto ship, bool active)
        {
            var card = binding.Container;
            var visible = f2Source?.LocalControlContext?.F2 != null;
            Display(card.Q("FleetF2"), visible);
            // The insurance controls appear only for ships with this one preset id; question and
            // Back only while that ship is being confirmed.
            Display(card.Q("FleetInsurance"),
                visible && ship.PresetId == "f1_pony_fixed");
            Display(card.Q("FleetInsuranceQuestion"),
                visible && confirmingInsurance == ship.ShipInstanceId);
            Display(card.Q("FleetInsuranceBack"),
                visible && confirmingInsurance == ship.ShipInstanceId);
            if (!visible) return;
            var readout = f2Source.F2Readout;
            var telemetry = ship.F2;
            var fuel = "FUEL — · ENERGY — · — K";
            // The active ship uses the live readout; other ships use their stored telemetry, where
            // a zero capacity gives a 0 fraction instead of a division, plus the telemetry time in
            // UTC.
            if (active && readout.State == F2ReadoutState.Ready)
                fuel = "FUEL " + F2ShipReadoutModel.Percent(readout.FuelFraction) +
                    " · ENERGY " + F2ShipReadoutModel.Percent(readout.EnergyFraction) +
                    " · " + readout.Temperature.Label;
            else if (!active && telemetry != null)
                fuel = "FUEL " + F2ShipReadoutModel.Percent(telemetry.FuelCapacityKg > 0
                    ? telemetry.FuelKg / telemetry.FuelCapacityKg : 0) + " · ENERGY " +
                    F2ShipReadoutModel.Percent(telemetry.ChargeCapacityJ > 0
                    ? telemetry.ChargeJ / telemetry.ChargeCapacityJ : 0) + " · " +
                    telemetry.TemperatureK.ToString("0.0", CultureInfo.InvariantCulture) +
                    " K · as of " + System.DateTimeOffset.FromUnixTimeMilliseconds(telemetry.AsOfUnixMs)
                        .ToString("HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
            // Zero health or a needs-repair telemetry state wins; otherwise telemetry reasons are
            // joined in upper case, "OK" when there are none, and a dash without telemetry.
            var status = ship.Health <= 0 || telemetry?.State == FleetShipF2StateProto.FleetShipF2StateNeedsRepair
                ? "REQUIRES REPAIR" :
                telemetry == null ? "—" :
                telemetry.Reasons.Count != 0
                ? string.Join(" · ", telemetry.Reasons.Select(F2ModulePanelBinding.Reason))
                    .ToUpperInvariant() : "OK";
            // For the active ship the live readout replaces this: module causes plus limit reasons
            // other than empty or "idle", without duplicates, or REQUIRES REPAIR when any module
            // needs it.
            if (active)
            {
                status = readout.State == F2ReadoutState.Ready
                    ? (ship.Health > 0 && !readout.Readout.Modules.Any(m =>
                            m.Action == F2PanelAction.RequiresRepair)
                        ? string.Join(" · ", readout.Readout.Modules.Where(m =>
                                m.Cause != default).Select(m => m.Cause.ToString()
                                .ToUpperInvariant()).Concat(readout.Readout.LimitReasons.Where(
                                    r => !string.IsNullOrEmpty(r) && r != "idle")
                                    .Select(F2ModulePanelBinding.Reason)).Distinct())
                        : "REQUIRES REPAIR")
                    : "—";
                // A ready readout with no causes and no reasons yields an empty join, which is
                // shown as OK.
                if (status.Length == 0) status = "OK";
            }
            card.Q<Label>("FleetF2").text = fuel + "\n" + status;
            var replace = card.Q<Button>("FleetInsurance");
            var back = card.Q<Button>("FleetInsuranceBack");
            // userData marks buttons already wired, so the handlers are attached once per card and
            // recorded in ClickedActions for ReleaseCard to remove.
            if (replace.userData == null)
            {
                replace.userData = ship.ShipInstanceId;
                // The first click only opens the question for this ship; a second click while it
                // is open asks the source for insurance.
                Action replaceClicked = () =>
                {
                    if (confirmingInsurance != ship.ShipInstanceId)
                        confirmingInsurance = ship.ShipInstanceId; else
                        f2Source.RequestInsurance(ship.ShipInstanceId);
                    Render(session, renderStore, activeSection, openSpaceMode,
                        worldMode, shipPosition);
                };
                Action backClicked = () =>
                {
                    confirmingInsurance = "";
                    Render(session, renderStore, activeSection, openSpaceMode,
                        worldMode, shipPosition);
                };
                replace.clicked += replaceClicked; back.clicked += backClicked;
                binding.ClickedActions.Add((replace, replaceClicked));
                binding.ClickedActions.Add((back, backClicked));
            }
            var preview = session?.InsurancePreview;
            replace.text = f2Source.InsurancePendingShip == ship.ShipInstanceId
                ? "RETRY REPLACEMENT" : confirmingInsurance == ship.ShipInstanceId
                ? "CONFIRM REPLACEMENT" : "INSURANCE REPLACEMENT";
            // Enabled only with a preview, and only when no insurance request is pending or the
            // pending one is for this ship.
            replace.SetEnabled(preview != null && (f2Source.InsurancePendingShip.Length == 0 ||
                f2Source.InsurancePendingShip == ship.ShipInstanceId));
            var place = preview == null ? null : session?.WorldDirectory?.Stations.FirstOrDefault(s =>
                (long)s.SectorId == preview.PlacementSectorId && (long)s.StationId == preview.PlacementStationId);
            // Uses the English station name when found, else sector and station numbers from the
            // preview, else a dash.
            var placeName = place != null && place.NameByLocale.TryGetValue("en", out var n) ? n
                : preview == null ? "—" : "sector " + preview.PlacementSectorId + ", station " + preview.PlacementStationId;
            var retainedFuel = active && readout.State == F2ReadoutState.Ready
                ? readout.Readout.FuelKg.Sum(x => (double)x)
                : telemetry?.FuelKg ?? 0d;
            // Capacity falls back from the telemetry to the summed resource capacities of the
            // readout descriptor, then to 0.
            var capacity = telemetry?.FuelCapacityKg ?? readout.Descriptor?.Resources.Sum(r => r.CapacityKg) ?? 0;
            // The fuel floor fraction, for example Num 1 and Den 4 gives 0.25; no floor gives 0.
            var minimum = (double)(preview?.FuelFloor == null ? 0 : (double)preview.FuelFloor.Num / preview.FuelFloor.Den);
            // Replacement fuel is the larger of the retained fuel and the floor share of capacity,
            // in tonnes: capacity 2000 kg, floor 0.25, retained 300 kg gives max(300, 500) = 500
            // kg, shown as 0.5 t.
            var replacementFuel = capacity > 0 && (telemetry != null || readout.State == F2ReadoutState.Ready)
                ? F2ShipReadoutModel.PositiveQuantity(
                    Math.Max(retainedFuel, Math.Ceiling(capacity * minimum)) / 1000, 0.1, "t") : "—";
            // When this ship carries the active contract, the question adds that the contract
            // closes without reward.
            var contractLost = session?.ActiveContract?.CarrierShipInstanceId == ship.ShipInstanceId
                ? $" Contract #{session.ActiveContract.ContractId} closes without reward." : "";
            card.Q<Label>("FleetInsuranceQuestion").text = "Replace #" + ship.Number +
                " at " + placeName + "? Old Pony is permanently lost with everything aboard, even if undamaged." +
                contractLost + " New instance and number; " + replacementFuel + " fuel (at least the old remainder and " +
                F2ShipReadoutModel.Percent(minimum) + "), full battery and restored modules. Other ships stay unchanged. " +
                (active ? "Control transfers to the replacement. " : "") +
                "Free. " + f2Source.InsuranceNotice;
        }
        /// <summary>
        /// Stores the preparation state and, when the overlay target changes to a new ship, shows
        /// the whole fleet with that ship selected.
        /// </summary>
        internal void SetFleetPreparation(FleetPreparationState state)
        {
            preparation = state;
            var target = state?.HasOverlay == true ? state.TargetShipId : string.Empty;
            if (target != preparationTarget && target.Length > 0)
            {
                FocusFleetShip(target);
            }
            preparationTarget = target;
        }

        /// <summary>
        /// Switches the fleet filter to the whole fleet and selects by ship Number, which is the
        /// fleet card id; it does not render by itself.
        /// </summary>
        public void FocusFleetShip(string instanceId)
        {
            fleetAll = true;
            var ship = session?.Fleet.FirstOrDefault(value => value.ShipInstanceId == instanceId);
            if (ship != null)
            {
                fleetState.SelectedId = ship.Number;
            }
        }

        /// <summary>
        /// While the selected card shows the abandon question, the hint follows focus: the confirm
        /// button gives "Yes, abandon", any other element "Back".
        /// </summary>
        public string PrimaryInputHint
        {
            get
            {
                var selected = cards.Find(item => item.Id == State.SelectedId);
                if (selected != null &&
                    confirmingContractId == (uint)selected.Id)
                    return Equals(((VisualElement)selected.Root).focusController.focusedElement,
                        selected.Root.Q<Button>("ContractAbandonConfirm"))
                        ? "Yes, abandon" : "Back";
                // Otherwise the selected card's own hint, or a section default when nothing is
                // selected.
                return selected?.PrimaryHint ??
                    (activeSection == StationSectionKey.Projects ? "Set as current" : "Accept");
            }
        }
        readonly Action<int> setCurrentProject;
        readonly Action<int> launchProject;
        readonly StationContractActions contractActions;
        readonly Action<string> primaryHintChanged;
        /// <summary>
        /// Contract whose abandon question is open; Render clears it when the section changes or
        /// the active contract differs or is no longer accepted.
        /// </summary>
        uint? confirmingContractId;

        /// <summary>
        /// Looks up the named elements and templates once; RequireTemplate throws when any template
        /// is absent, so a partly built presenter is never returned.
        /// </summary>
        public StationWorkspacePresenter(VisualElement root, VisualTreeAsset templates,
            Action<int> setCurrentProject, Action<int> launchProject,
            StationContractActions contractActions, Action<string> primaryHintChanged = null)
        {
            this.setCurrentProject = setCurrentProject;
            this.launchProject = launchProject;
            this.contractActions = contractActions;
            this.primaryHintChanged = primaryHintChanged;
            list = root.Q<ScrollView>("StationCardList");
            title = root.Q<Label>("WorkspaceTitle");
            emptyState = root.Q<Label>("WorkspaceEmptyState");
            controls = root.Q<VisualElement>("StationListControls");
            shipFilter = controls.Q<Button>("ShipCompatibilityFilter");
            shipCheck = controls.Q<Label>("ShipCompatibilityCheck");
            paymentSort = controls.Q<Button>("SortByPayment");
            deadlineSort = controls.Q<Button>("SortByDeadline");
            distanceSort = controls.Q<Button>("SortByDistance");
            previous = controls.Q<Button>("ListPrevious");
            next = controls.Q<Button>("ListNext");
            position = controls.Q<Label>("ListPosition");
            cardFrameTemplate = RequireTemplate(templates, "CardFrame");
            contractTemplate = RequireTemplate(templates, "ContractCard");
            projectTemplate = RequireTemplate(templates, "ProjectCard");
            fleetTemplate = RequireTemplate(templates, "FleetCard");
            serviceTemplate = RequireTemplate(templates, "ServiceCard");
            requirementTemplate = RequireTemplate(templates, "RequirementRow");
            shipFilter.RegisterCallback<ClickEvent>(OnFilterClicked);
            paymentSort.RegisterCallback<ClickEvent>(OnPaymentClicked);
            deadlineSort.RegisterCallback<ClickEvent>(OnDeadlineClicked);
            distanceSort.RegisterCallback<ClickEvent>(OnDistanceClicked);
            previous.RegisterCallback<ClickEvent>(OnPreviousClicked);
            next.RegisterCallback<ClickEvent>(OnNextClicked);
            // Both content and viewport geometry changes are watched so a deferred scroll restore
            // runs after either one settles.
            list.contentContainer.RegisterCallback<GeometryChangedEvent>(OnListGeometryChanged);
            list.contentViewport.RegisterCallback<GeometryChangedEvent>(OnListGeometryChanged);
            list.verticalScroller.valueChanged += OnScrollChanged;
        }

        /// <summary>
        /// Undoes every callback registered in the constructor, then releases all card bindings;
        /// card elements stay in the list.
        /// </summary>
        public void Dispose()
        {
            shipFilter.UnregisterCallback<ClickEvent>(OnFilterClicked);
            paymentSort.UnregisterCallback<ClickEvent>(OnPaymentClicked);
            deadlineSort.UnregisterCallback<ClickEvent>(OnDeadlineClicked);
            distanceSort.UnregisterCallback<ClickEvent>(OnDistanceClicked);
            previous.UnregisterCallback<ClickEvent>(OnPreviousClicked);
            next.UnregisterCallback<ClickEvent>(OnNextClicked);
            list.contentContainer.UnregisterCallback<GeometryChangedEvent>(OnListGeometryChanged);
            list.contentViewport.UnregisterCallback<GeometryChangedEvent>(OnListGeometryChanged);
            list.verticalScroller.valueChanged -= OnScrollChanged;
            ClearCardBindings();
            deadlines.Clear();
        }

        /// <summary>
        /// In the fleet section the filter toggles the station-only view, in contracts the
        /// fits-my-ship filter; other sections ignore it.
        /// </summary>
        void OnFilterClicked(ClickEvent evt)
        {
            if (activeSection == StationSectionKey.Fleet)
            {
                fleetAll = !fleetAll;
                Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
                return;
            }
            if (activeSection != StationSectionKey.Contracts) return;
            onlyFitting = !onlyFitting;
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
        }

        void OnPaymentClicked(ClickEvent evt) => SetSort(ContractSortKey.Payment);
        void OnDeadlineClicked(ClickEvent evt) => SetSort(ContractSortKey.Deadline);
        void OnDistanceClicked(ClickEvent evt) => SetSort(ContractSortKey.Distance);
        void OnPreviousClicked(ClickEvent evt) => Page(-1);
        void OnNextClicked(ClickEvent evt) => Page(1);
        void OnScrollChanged(float value) => RefreshPosition();

        /// <summary>
        /// Rebuilds the list for one section from the session and render stores, reusing bindings
        /// by id, then restores selection, scroll and control states.
        /// </summary>
        public void Render(PlayerSessionStore session, RenderSnapshotStore render,
            StationSectionKey section, bool openSpace = false,
            GameWorldMode? worldMode = null, Vector2? shipPosition = null)
        {
            contentLayoutChanged = false;
            this.shipPosition = shipPosition;
            // False on the first render, so the first call never counts as a section change.
            var changedSection = hasRendered && activeSection != section;
            var hadFocusedCard = cards.Exists(card => card.Root.ClassListContains("station-card--focused"));
            // Runs before activeSection is updated, so the scroll of the section being left is
            // saved into that section's state.
            if (hasRendered) State.Scroll = pendingScroll ?? list.scrollOffset;
            this.session = session;
            renderStore = render;
            activeSection = section;
            openSpaceMode = openSpace;
            this.worldMode = worldMode;
            hasRendered = true;
            if (changedSection ||
                session?.ActiveContract?.ContractId != confirmingContractId ||
                session?.ActiveContract?.LifecycleState != ContractLifecycleStateProto.ContractLifecycleStateAccepted)
                confirmingContractId = null;
            // Before the first snapshot, contract and project selection and scroll are reset.
            if (session?.HasReceivedSnapshot != true) { contractsState.Clear(); projectsState.Clear(); }
            deadlines.Clear();
            // A section change or a missing snapshot discards every binding, so no card from
            // another section is reused.
            if (changedSection || session?.HasReceivedSnapshot != true)
            {
                ClearCardBindings();
                list.Clear();
            }
            var ordered = new List<CardBinding>();

            if (section == StationSectionKey.Fleet)
            {
                title.text = openSpaceMode || fleetAll
                    ? "YOUR FLEET" : "SHIPS AT THIS STATION";
                // Ships are listed by Number; the station-only view skips ships that are undocked
                // or at another station or sector.
                if (session != null) foreach (var ship in session.Fleet.OrderBy(
                    value => value.Number))
                {
                    if (!openSpaceMode && !fleetAll)
                    {
                        if (!ship.Docked ||
                            ship.StationId != (long)session.StationIdOrZero ||
                            ship.SectorId != render?.CurrentSectorId) continue;
                    }
                    ordered.Add(UpdateFleet(ship));
                }
            }
            else if (section == StationSectionKey.FuelCharge ||
                section == StationSectionKey.Repair)
            {
                title.text = section == StationSectionKey.Repair ? "REPAIR" : "FUEL & CHARGE";
                RenderServices(ordered);
            }
            else if (section == StationSectionKey.Projects)
            {
                title.text = "Objects of the region awaiting restoration";
                foreach (var row in ProjectsScreenViewModel.Build(
                    ProjectsScreenBinding.BuildInput(session, render)).Cards)
                {
                    ordered.Add(UpdateProject(row));
                }
            }
            else
            {
                var stationName = render != null && session != null
                    ? StationDirectory.ResolveName(
                        render.PeekStationSnapshots(), session.StationIdOrZero)
                    : string.Empty;
                title.text =
                    string.IsNullOrEmpty(stationName) ? string.Empty : $"{stationName} is offering work";
                var view = ContractsScreenViewModel.Build(
                    ContractsScreenBinding.BuildInput(session, render));
                // The active contract card comes first; available contracts follow, sorted and
                // filtered, only when not in open space.
                if (view.ActiveCard is { } active)
                    ordered.Add(UpdateContract(active, view.CanAbandon));
                if (!openSpaceMode)
                {
                    foreach (var row in ContractsScreenViewModel.SortAndFilter(
                        view.Cards, onlyFitting, sort, id => DistanceOf(id, false)))
                        ordered.Add(UpdateContract(row));
                }
                if (openSpaceMode) title.text = "CURRENT JOB";
            }

            // A session notice is put above the section title on its own line.
            if (!string.IsNullOrEmpty(session?.SessionNotice))
                title.text = $"{session.SessionNotice}\n{title.text}";

            ReconcileCards(ordered);
            var emptyMessage = default(string);
            if (session?.HasReceivedSnapshot == true)
            {
                if (section == StationSectionKey.Contracts && !openSpaceMode &&
                    session.LocationState == LocationState.Docked &&
                    session.ActiveContract is null && session.AvailableContracts.Count == 0)
                    emptyMessage = EmptyContractsMessage;
                else if (section == StationSectionKey.Projects && worldMode is GameWorldMode.Public &&
                    session.RestorationProjects.Count == 0) emptyMessage = EmptyPublicProjectsMessage;
            }
            // In the fleet section a fleet status message replaces any other empty message; with
            // no listed ships after a snapshot a hint about the filter is shown.
            if (section == StationSectionKey.Fleet) emptyMessage =
                !string.IsNullOrEmpty(session?.FleetStatus) ? session.FleetStatus :
                ordered.Count == 0 && session?.HasReceivedSnapshot == true ?
                "No owned ships at this station. Show the whole fleet to select a remote ship." : null;
                emptyState.text = emptyMessage == null ? string.Empty :
                    $"<line-height=29.7>{emptyMessage}</line-height>";
                Display(emptyState, emptyMessage != null);

            // When the card set changed, the saved scroll is kept pending and reapplied once the
            // new layout reports its geometry.
            if (contentLayoutChanged) pendingScroll = State.Scroll;
            // Keeps the previous selection if its card remains, else selects the first; focus
            // moves only if a card had focus and the section changed or the selection vanished.
            var selectedIndex = cards.FindIndex(
                card => card.Id == State.SelectedId);
            Select(selectedIndex >= 0 ? selectedIndex : 0,
                hadFocusedCard && (changedSection || selectedIndex < 0), false);
            var isContracts = section == StationSectionKey.Contracts && !openSpaceMode;
            // Controls show for contracts, for the fleet, or whenever more than three cards are
            // listed.
            controls.style.display = isContracts || section == StationSectionKey.Fleet || cards.Count > 3
                ? DisplayStyle.Flex : DisplayStyle.None;
            shipFilter.style.display = isContracts || (section == StationSectionKey.Fleet && !openSpaceMode) ? DisplayStyle.Flex : DisplayStyle.None;
            paymentSort.parent.style.display =
                isContracts ? DisplayStyle.Flex : DisplayStyle.None;
            shipFilter.SetEnabled(isContracts || section == StationSectionKey.Fleet);
            var filterText = shipFilter.Q<Label>(
                classes: "station-list-controls__filter-label");
            if (filterText != null) filterText.text =
                section == StationSectionKey.Fleet ? "Only this station" : "Only what fits my ship";
            paymentSort.SetEnabled(isContracts);
            deadlineSort.SetEnabled(isContracts);
            distanceSort.SetEnabled(isContracts);
            // The check mark follows the active filter: fits-my-ship for contracts, station-only
            // for the fleet.
            shipCheck.text = onlyFitting && isContracts || section == StationSectionKey.Fleet && !fleetAll ? "✓" : string.Empty;
            paymentSort.EnableInClassList(
                "station-list-controls__sort-button--active",
                isContracts && sort == ContractSortKey.Payment);
            deadlineSort.EnableInClassList(
                "station-list-controls__sort-button--active",
                isContracts && sort == ContractSortKey.Deadline);
            distanceSort.EnableInClassList(
                "station-list-controls__sort-button--active",
                isContracts && sort == ContractSortKey.Distance);
            // Applied at once as well; if layout is still changing, the pending value overrides it
            // in OnListGeometryChanged.
            list.scrollOffset = State.Scroll;
            RefreshPosition();
            RefreshDeadlines(render);
        }

        /// <summary>
        /// Contracts, fuel and charge, and repair all share contractsState.
        /// </summary>
        ListState State => activeSection switch
        {
            StationSectionKey.Fleet => fleetState,
            StationSectionKey.Projects => projectsState,
            _ => contractsState
        };

        /// <summary>
        /// Ignored outside contracts or when the key is already active, so repeated clicks do not
        /// re-render.
        /// </summary>
        void SetSort(ContractSortKey key)
        {
            if (activeSection != StationSectionKey.Contracts || sort == key) return;
            sort = key;
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
        }

        /// <summary>
        /// Applies the deferred scroll once, then updates the position label and paging buttons.
        /// </summary>
        void OnListGeometryChanged(GeometryChangedEvent evt)
        {
            if (pendingScroll is { } scroll)
            {
                list.scrollOffset = scroll;
                pendingScroll = null;
            }
            RefreshPosition();
        }

        /// <summary>
        /// Moves by one viewport height: with a 600 px viewport, next moves from 1200 to 1800; a
        /// pending restore is dropped so it cannot undo the page.
        /// </summary>
        void Page(int direction)
        {
            pendingScroll = null;
            list.scrollOffset += new Vector2(0,
                direction * list.contentViewport.layout.height);
            RefreshPosition();
        }

        public bool HasCards => cards.Count > 0;

        /// <summary>
        /// True when the element is a card root or lies inside one.
        /// </summary>
        public bool ContainsCardElement(VisualElement element) =>
            element != null && cards.Exists(card => ReferenceEquals(card.Root, element) ||
                card.Root.Contains(element));

        /// <summary>
        /// Moves by direction from the selected index and clamps: with nothing selected (-1),
        /// either direction lands on the first card.
        /// </summary>
        public void MoveSelection(int direction)
        {
            if (cards.Count == 0) return;
            var selected = cards.FindIndex(card => card.Id == State.SelectedId);
            Select(Mathf.Clamp(selected + direction, 0, cards.Count - 1), true);
        }

        /// <summary>
        /// Returns true for any element inside a route button, even a hidden or disabled one, so
        /// the caller treats it as handled; the route runs only when enabled and shown.
        /// </summary>
        public bool TryActivateRoute(VisualElement element)
        {
            if (element == null) return false;
            foreach (var card in cards)
            {
                var route = card.Root.Q<Button>("ContractRoute");
                if (route == null ||
                    !(ReferenceEquals(element, route) || route.Contains(element)))
                    continue;
                if (route.enabledInHierarchy &&
                    route.style.display != DisplayStyle.None)
                    contractActions.Route(
                        (uint)card.Id);
                return true;
            }
            return false;
        }

        public void ActivateSelection()
        {
            var selected = cards.FindIndex(card => card.Id == State.SelectedId);
            if (selected >= 0) cards[selected].Activate?.Invoke();
        }

        /// <summary>
        /// Toggles focus between the Back and confirm buttons of the open abandon question; returns
        /// false when none is open or its card is gone.
        /// </summary>
        public bool MoveConfirmationFocus()
        {
            if (confirmingContractId is null) return false;
            var card = cards.Find(item => item.Id == (long)confirmingContractId.Value);
            if (card == null) return false;
            var back = card.Root.Q<Button>("ContractAbandonBack");
            var confirm = card.Root.Q<Button>("ContractAbandonConfirm");
            if (Equals(((VisualElement)card.Root).focusController.focusedElement, back)) confirm.Focus();
            else back.Focus();
            primaryHintChanged?.Invoke(PrimaryInputHint);
            return true;
        }

        /// <summary>
        /// Selecting a card other than the one with an open abandon question closes that question
        /// and re-renders before updating selection classes.
        /// </summary>
        void Select(int index, bool focus, bool scrollIntoView = true)
        {
            if (index < 0 || index >= cards.Count) return;
            var cancelConfirmation = confirmingContractId is not null &&
                (long)confirmingContractId.Value != cards[index].Id;
            State.SelectedId = cards[index].Id;
            if (cancelConfirmation)
            {
                confirmingContractId = null;
                Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
            }
            foreach (var card in cards)
                card.Root.EnableInClassList("station-card--selected", card.Id == State.SelectedId);
            primaryHintChanged?.Invoke(PrimaryInputHint);
            if (!focus) return;
            // Scrolling the card into view drops any pending restore so it cannot move the list
            // away again.
            if (scrollIntoView) pendingScroll = null;
            cards[index].Root.Focus();
            if (scrollIntoView) list.ScrollTo(cards[index].Root);
        }

        /// <summary>
        /// Wires a card root for selection, focus styling and an optional action button, and adds
        /// the binding to cards; ReleaseCard undoes each registration.
        /// </summary>
        CardBinding RegisterCard(TemplateContainer container, VisualElement root,
            long id, Button actionButton = null)
        {
            root.userData = id;
            root.focusable = true; root.tabIndex = -1;
            // The index is looked up at click time because reconciling can reorder cards.
            EventCallback<ClickEvent> clicked = _ =>
            {
                Select(cards.FindIndex(card => card.Id == id), true);
            };
            var binding = new CardBinding(id, container, root, clicked, actionButton);
            EventCallback<ClickEvent> actionClicked = null;
            if (actionButton != null)
            {
                // The action button selects and activates its card, then stops propagation so the
                // root click handler does not also run.
                actionClicked = evt =>
                {
                    if (!actionButton.enabledInHierarchy) return;
                    Select(cards.FindIndex(card => card.Id == id), true);
                    binding.Activate?.Invoke();
                    evt.StopPropagation();
                };
                actionButton.RegisterCallback(actionClicked);
            }
            binding.ActionClicked = actionClicked;
            cards.Add(binding);
            root.RegisterCallback(clicked);
            root.RegisterCallback<FocusInEvent>(OnCardFocusIn);
            root.RegisterCallback<FocusOutEvent>(OnCardFocusOut);
            // Trickle-down lets focus on any child update the primary input hint.
            root.RegisterCallback<FocusEvent>(OnCardFocused, TrickleDown.TrickleDown);
            foreach (var row in container.Query(
                classes: "station-baseline-row").ToList())
            {
                binding.Decorations.Add(
                    new StationBaselineRow(row));
            }
            return binding;
        }

        /// <summary>
        /// Only the card that received focus keeps the focused class; every other card loses it.
        /// </summary>
        void OnCardFocusIn(FocusInEvent evt)
        {
            foreach (var card in cards)
                card.Root.EnableInClassList(
                    "station-card--focused", ReferenceEquals(card.Root, evt.currentTarget));
        }

        /// <summary>
        /// Focus moving to an element inside the same card keeps the focused class.
        /// </summary>
        void OnCardFocusOut(FocusOutEvent evt)
        {
            if (evt.currentTarget is VisualElement root &&
                !(evt.relatedTarget is VisualElement related &&
                root.Contains(related)))
                root.RemoveFromClassList("station-card--focused");
        }

        void OnCardFocused(FocusEvent evt) =>
            primaryHintChanged?.Invoke(PrimaryInputHint);

        void ClearCardBindings()
        {
            foreach (var card in cards) ReleaseCard(card);
            cards.Clear();
        }

        /// <summary>
        /// Removes every handler the binding recorded and disposes its decorations and dashed
        /// border; detaching the element is left to the caller.
        /// </summary>
        void ReleaseCard(CardBinding card)
        {
            foreach (var (button, action) in card.ClickedActions)
                button.clicked -= action;
            card.ClickedActions.Clear();
            foreach (var decoration in card.Decorations) decoration.Dispose();
            card.DashedBorder?.Dispose();
            card.Root.UnregisterCallback(card.Clicked);
            card.Root.UnregisterCallback<FocusInEvent>(OnCardFocusIn);
            card.Root.UnregisterCallback<FocusOutEvent>(OnCardFocusOut);
            card.Root.UnregisterCallback<FocusEvent>(OnCardFocused, TrickleDown.TrickleDown);
            if (card.ActionButton != null && card.ActionClicked != null)
                card.ActionButton.UnregisterCallback(card.ActionClicked);
            foreach (var (button, handler) in card.OtherActions)
                button.UnregisterCallback(handler);
        }

        /// <summary>
        /// Example: list A, B, C and ordered C, A: B is released and removed, giving A, C; C is not
        /// at 0, so it is inserted there, giving C, A; index 1 already matches.
        /// </summary>
        void ReconcileCards(List<CardBinding> ordered)
        {
            foreach (var card in cards)
            {
                if (ordered.Contains(card)) continue;
                contentLayoutChanged = true;
                ReleaseCard(card);
                card.Container.RemoveFromHierarchy();
            }
            for (var index = 0; index < ordered.Count; index++)
            {
                if (index >= list.childCount || list[index] != ordered[index].Container)
                {
                    contentLayoutChanged = true;
                    list.Insert(index, ordered[index].Container);
                }
            }
            // cards is replaced by the new order, so later index lookups match the list children.
            cards.Clear(); cards.AddRange(ordered);
        }

        /// <summary>
        /// Creates the dashed border on demand and, when removed, also clears its class and asks
        /// for a repaint.
        /// </summary>
        static void SetDashedBorder(CardBinding card, VisualElement target, bool dashed)
        {
            if (dashed && card.DashedBorder == null)
                card.DashedBorder = new StationDashedBorder(target);
            else if (!dashed && card.DashedBorder != null)
            {
                card.DashedBorder.Dispose();
                card.DashedBorder = null;
                target.RemoveFromClassList("station-action--dashed");
                target.MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Counts cards whose slot overlaps the viewport: top 0, height 500, slots at 0–200,
        /// 200–400 and 400–600 show "1–3 of 3".
        /// </summary>
        void RefreshPosition()
        {
            int first = -1, last = -1;
            var viewTop = list.scrollOffset.y;
            var viewBottom = viewTop + list.contentViewport.layout.height;
            for (var index = 0; index < cards.Count; index++)
            {
                var layout = cards[index].Root.parent.layout;
                if (layout.yMax <= viewTop || layout.yMin >= viewBottom) continue;
                if (first < 0) first = index;
                last = index;
            }
            position.text = first < 0 ? string.Empty :
                $"{first + 1}–{last + 1} of {cards.Count}";
            // Previous is enabled when scrolled below the top, next while the offset is below the
            // scroller maximum.
            previous.SetEnabled(viewTop > 0f);
            next.SetEnabled(viewTop < list.verticalScroller.highValue);
        }

        /// <summary>
        /// Can run between renders: it disables the accept button of expired offers and rewrites a
        /// label only when its text changes.
        /// </summary>
        public void RefreshDeadlines(RenderSnapshotStore render)
        {
            foreach (var binding in deadlines)
            {
                if (ContractsScreenViewModel.IsOfferExpired(
                    binding.DeadlineGameTimeS, render?.ServerSnapshotTimeMs))
                    binding.AcceptButton?.SetEnabled(false);
                var text = ContractFormat.RemainingDeadline(
                    binding.DeadlineGameTimeS, render?.ServerSnapshotTimeMs);
                if (binding.Label.text == text) continue;
                binding.Label.text = text;
                Display(binding.Label, !string.IsNullOrEmpty(text));
                Display(binding.Separator, !string.IsNullOrEmpty(text));
            }
        }

        /// <summary>
        /// Creates or updates a contract card for one row; canAbandon comes from the view only for
        /// the active card.
        /// </summary>
        CardBinding UpdateContract(ContractCardRow row, bool canAbandon = false)
        {
            var binding = cards.Find(existing => existing.Id == row.ContractId);
            if (binding == null)
            {
                var container = CreateCard(contractTemplate, "ContractCard", "contract-card");
                container.Q<Button>("ContractAccept").text = "ACCEPT";
                container.Q<Button>("ContractAbandon").text = "Abandon";
                container.Q<Button>("ContractAbandonBack").text = "Back";
                container.Q<Button>("ContractAbandonConfirm").text = "Yes, abandon";
                container.Q<Button>("ContractClose").text = "Close";
                container.Q<Label>("ContractAbandonQuestion").text = "Abandon this contract?";
                binding = RegisterCard(container, container.Q("ContractCard"),
                    row.ContractId, container.Q<Button>("ContractAccept"));
                binding.Decorations.Add(
                    new StationInlinePrefix(
                        container.Q<Label>(
                            classes: "contract-card__direction")));
                // Handlers capture the contract id at creation; the card id equals that id, so a
                // reused binding always acts on the same contract.
                RegisterContractAction(binding, "ContractAbandon",
                    () => OpenConfirmation(row.ContractId));
                RegisterContractAction(binding, "ContractAbandonBack", CloseConfirmation);
                RegisterContractAction(binding, "ContractAbandonConfirm",
                    () => contractActions.Abandon(row.ContractId), true);
                RegisterContractAction(binding, "ContractDeliver",
                    () => contractActions.Deliver(row.ContractId));
                RegisterContractAction(binding, "ContractClose",
                    () => contractActions.Close(row.ContractId));
                RegisterContractAction(binding, "ContractRoute",
                    () => contractActions.Route(row.ContractId));
                // Deadline parts start hidden; RefreshDeadlines shows them when it has text.
                Display(container.Q("ContractDeadline"), false);
                Display(container.Q("ContractDeadlineSeparator"), false);
            }
            var card = binding.Container;
            card.Q<Label>("ContractLevel").text = row.Level;
            // The carrier button is added once to the card's main slot and its handler is tracked
            // in OtherActions for release.
            var carrier = card.Q<Button>("ContractCarrier");
            if (carrier == null)
            {
                carrier = new Button { name = "ContractCarrier" };
                carrier.AddToClassList("contract-card__carrier");
                card.Q<VisualElement>("CardMain").Add(carrier);
                EventCallback<ClickEvent> carrierClicked = evt =>
                {
                    var instanceId = session?.ActiveContract?.CarrierShipInstanceId;
                    if (!string.IsNullOrEmpty(instanceId)) FleetShowRequested?.Invoke(instanceId);
                    evt.StopPropagation();
                };
                carrier.RegisterCallback(carrierClicked);
                binding.OtherActions.Add((carrier, carrierClicked));
            }
            var carrierShip = row.IsActive
                ? session?.Fleet.FirstOrDefault(value => value.ShipInstanceId == session.ActiveContract?.CarrierShipInstanceId)
                : null;
            // True when the active contract's cargo is aboard a fleet ship other than the one
            // under control.
            var carriedByPony = carrierShip != null && carrierShip.ShipInstanceId != session?.ActiveShipInstanceId;
            carrier.text = carriedByPony
                ? $"Cargo aboard {FleetShipName(carrierShip)} #{carrierShip.Number} · Open Fleet"
                : string.Empty;
            Display(carrier, carriedByPony);
            card.Q<Label>("ContractName").text = row.CargoDisplayName;
            card.Q<Label>("ContractCargo").text = row.CargoText;
            var destination = StationCardDestination.Resolve(session, renderStore, row);
            card.Q<Label>("ContractDestination").text = destination.Station;
            var sector = card.Q<Label>("ContractDestinationSector");
            sector.text = destination.SectorSuffix;
            Display(sector, destination.HasSector);
            card.Q<Label>("ContractPayment").text = row.PaymentText;

            var cardRoot = card.Q<VisualElement>("ContractCard");
            var accepted = row.IsActive && row.LifecycleState ==
                ContractLifecycleStateProto.ContractLifecycleStateAccepted;
            // Distance shows for accepted or available contracts outside open space; DistanceOf
            // may return null for a missing position.
            var distance = (accepted || !row.IsActive) && !openSpaceMode
                ? ContractDistance.Text(DistanceOf(row.ContractId, row.IsActive))
                : string.Empty;
            var destinationDistance = card.Q<Label>("ContractDestinationDistance");
            destinationDistance.text = distance.Length == 0 ? string.Empty : $" · {distance}";
            Display(destinationDistance, distance.Length != 0);
            var delivered = row.IsActive && row.LifecycleState ==
                ContractLifecycleStateProto.ContractLifecycleStateDelivered;
            var failed = row.IsActive && row.LifecycleState ==
                ContractLifecycleStateProto.ContractLifecycleStateFailed;
            // The abandon question shows only for an accepted, abandonable contract whose id is
            // the one being confirmed.
            var confirming = accepted && canAbandon && confirmingContractId == row.ContractId;
            cardRoot.EnableInClassList("contract-card--accepted", accepted);
            cardRoot.EnableInClassList("contract-card--delivered", delivered);
            cardRoot.EnableInClassList("contract-card--failed", failed);
            var capacityUnavailable = !row.IsActive &&
                row.AcceptanceBlock == ContractAcceptanceBlock.CargoCapacity;
            var limitUnavailable = !row.IsActive &&
                row.AcceptanceBlock == ContractAcceptanceBlock.ActiveContract;
            var cargoUnavailable = !row.IsActive &&
                row.AcceptanceBlock == ContractAcceptanceBlock.CargoOccupied &&
                row.CargoAvailableScu != null;
            var training = accepted && session?.ActiveContract?.IsFtueStarter == true;
            cardRoot.EnableInClassList("contract-card--unavailable", capacityUnavailable);
            Display(card.Q("ContractStatus"), row.IsActive);
            card.Q<Label>("ContractStatus").text =
                accepted ? "ACCEPTED ✓" : delivered ? "DELIVERED ✓" : failed ? "FAILED" : string.Empty;
            Display(card.Q("ContractLevel"), !row.IsActive);
            Display(card.Q("ContractEmployerEmblem"), !row.IsActive);
            card.Q<Label>("ContractEmployerEmblem").text = StationShellViewModel.Initials(row.OriginName);
            Display(card.Q("ContractCapacityWarning"), capacityUnavailable);
            var unavailable = card.Q<Label>("ContractUnavailableReason");
            var refusal = row.IsActive ? string.Empty :
                contractActions.AcceptRefusalFor(row.ContractId);
            // The first match wins: accept refusal, training job, failure text, one-job limit,
            // capacity, then cargo space.
            unavailable.text = refusal.Length > 0 ? refusal : training ?
                "Training job: cannot be abandoned" : failed ? carriedByPony
                ? carrierShip.Docked ? "Time ran out — cargo was confiscated at the carrier's station."
                : "Time ran out — cargo stays aboard the carrier until it next docks."
                : FailedReason(session?.LocationState) : limitUnavailable ? "you can take one job at a time" :
                capacityUnavailable ? "Needs a bigger ship" :
                cargoUnavailable ? $"Not enough space: needs {ContractFormat.Scu(row.RequiredScu)}, {ContractFormat.Scu(row.CargoAvailableScu.Value)} available" : string.Empty;
            Display(unavailable, refusal.Length > 0 || training || failed ||
                limitUnavailable || capacityUnavailable || cargoUnavailable);
            var accept = card.Q<Button>("ContractAccept");
            // The accept button gets a dashed border only when the ship cannot hold the cargo.
            SetDashedBorder(binding, accept, capacityUnavailable);
            Display(accept, !row.IsActive);
            accept.SetEnabled(row.CanAccept && !contractActions.IsPending);
            ConfigureAction(card, "ContractAbandon", accepted && !confirming, canAbandon);
            ConfigureAction(card, "ContractAbandonBack", confirming, true);
            ConfigureAction(card, "ContractAbandonConfirm", confirming, canAbandon);
            ConfigureAction(card, "ContractDeliver", delivered, delivered);
            ConfigureAction(card, "ContractClose", failed, failed);
            var flightTarget = accepted &&
                StationContractActions.IsFlightTarget(
                    session, row.ContractId);
            var route = card.Q<Button>("ContractRoute");
            route.text = "ROUTE"; Display(route, accepted && !confirming);
            // Route is enabled for an accepted contract that is not already the flight target and
            // that the actions allow routing.
            route.SetEnabled(accepted && !flightTarget &&
                contractActions.CanRoute(row.ContractId));
            Display(card.Q("ContractRouteMark"), flightTarget && !confirming);
            Display(card.Q("ContractAbandonConfirmation"), confirming);
            // While confirming, chips, name and data rows are hidden so the question replaces
            // them.
            Display(card.Q(classes: "contract-card__chips"), !confirming);
            Display(card.Q("ContractName"), !confirming);
            Display(card.Q(classes: "contract-card__data"), !confirming);
            card.Q<Label>("ContractAbandonConsequence").text =
                !carriedByPony ? session?.LocationState is LocationState.Docked
                    ? "Cargo will be confiscated at this station."
                    : "Cargo will be confiscated the next time you dock."
                    : carrierShip.Docked
                        ? "Cargo will be confiscated at the carrier's station."
                        : "Cargo stays aboard the carrier until it next docks.";
            var deadline = card.Q<Label>("ContractDeadline");
            var deadlineSeparator = card.Q("ContractDeadlineSeparator");
            // Countdowns run for available and accepted contracts; only available ones pass their
            // accept button for expiry disabling.
            if (!row.IsActive || accepted)
                deadlines.Add(new DeadlineBinding(deadline, deadlineSeparator,
                    row.DeadlineGameTimeS, row.IsActive ? null : accept));
            else { Display(deadline, false); Display(deadlineSeparator, false); }
            binding.PrimaryHint = !row.IsActive ? "Accept"
                : confirming ? "Back" : accepted ? "Abandon" : delivered
                ? "COLLECT REWARD" : failed ? "Close" : string.Empty;
            // Reassigned on every render so it acts on this render's row and flags; nothing runs
            // while a contract action is pending.
            binding.Activate = () =>
            {
                if (contractActions.IsPending) return;
                if (!row.IsActive)
                {
                    contractActions.Accept(row.ContractId);
                    return;
                }
                if (confirming)
                {
                    if (Equals(((VisualElement)cardRoot).focusController.focusedElement,
                        card.Q("ContractAbandonConfirm")))
                        contractActions.Abandon(row.ContractId);
                    else CloseConfirmation();
                }
                else if (accepted && canAbandon)
                    OpenConfirmation(row.ContractId);
                else if (delivered)
                    contractActions.Deliver(row.ContractId);
                else if (failed)
                    contractActions.Close(row.ContractId);
            };
            UpdateTripReserve(binding, row);
            return binding;
        }

        /// <summary>
        /// Shows or hides a named button and disables it whenever a contract action is pending.
        /// </summary>
        void ConfigureAction(TemplateContainer card, string name,
            bool visible, bool available)
        {
            var button = card.Q(name);
            Display(button, visible);
            button.SetEnabled(available && !contractActions.IsPending);
        }

        /// <summary>
        /// Registers a click handler that ignores hidden or disabled buttons and, for the confirm
        /// button, double clicks or a question not opened for this card.
        /// </summary>
        void RegisterContractAction(CardBinding card, string name, Action action,
            bool confirmation = false)
        {
            var button = card.Root.Q<Button>(name);
            EventCallback<ClickEvent> clicked = evt =>
            {
                if (!button.enabledInHierarchy ||
                    button.style.display == DisplayStyle.None ||
                    confirmation && (evt.clickCount > 1 ||
                        confirmingContractId != (uint)card.Id)) return;
                // Selects without focus so the clicked button keeps focus.
                Select(cards.FindIndex(item => ReferenceEquals(item, card)), false);
                action.Invoke();
                evt.StopPropagation();
            };
            button.RegisterCallback(clicked);
            card.OtherActions.Add((button, clicked));
        }

        /// <summary>
        /// Opens the abandon question only for the active contract when nothing is pending and the
        /// view still allows abandoning, then focuses Back after re-rendering.
        /// </summary>
        void OpenConfirmation(uint contractId)
        {
            if (contractActions.IsPending ||
                session?.ActiveContract?.ContractId != contractId ||
                !ContractsScreenViewModel.Build(ContractsScreenBinding.BuildInput(
                    session, renderStore)).CanAbandon) return;
            confirmingContractId = contractId;
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
            var card = cards.Find(card => card.Id == contractId);
            if (card == null) return;
            card.Root.Q<Button>("ContractAbandonBack").Focus();
        }

        /// <summary>
        /// Does nothing when no question is open, so no extra render happens.
        /// </summary>
        internal void CloseConfirmation()
        {
            if (confirmingContractId == null) return;
            confirmingContractId = null;
            Render(session, renderStore, activeSection, openSpaceMode, worldMode, shipPosition);
        }

        static string FleetShipName(FleetShipProto ship) =>
            ShipPresentationCatalog.TryResolve(
                ship.HullId, out var presentation) ? presentation.ShortName : "SHIP";

        /// <summary>
        /// Fleet cards use the ship Number as id, matching FocusFleetShip and ListState selection.
        /// </summary>
        CardBinding UpdateFleet(FleetShipProto ship)
        {
            var binding = cards.Find(value => value.Id == ship.Number);
            if (binding == null)
            {
                var container = CreateCard(fleetTemplate, "FleetCard", "fleet-card");
                binding = RegisterCard(container, container.Q("FleetCard"),
                    ship.Number, container.Q<Button>("FleetSwitch"));
                RegisterFleetPreparationAction(binding, "FleetPreparationRetry", () =>
                    FleetPreparationRetryRequested?.Invoke());
                RegisterFleetPreparationAction(binding, "FleetPreparationCancel", () =>
                    FleetPreparationCancelRequested?.Invoke());
            }
            var card = binding.Container;
            var active = session?.ActiveShipInstanceId == ship.ShipInstanceId;
            card.Q<Label>("FleetShipName").text = FleetShipName(ship) + " · #" + ship.Number;
            // Location starts with the English sector name, or "Sector n" as a fallback, then adds
            // the station or "in flight".
            var location = "Sector " + ship.SectorId;
            var sector = session?.WorldDirectory?.Sectors.FirstOrDefault(
                value => (long)value.SectorId == ship.SectorId);
            if (sector?.NameByLocale.TryGetValue("en", out var sectorName) == true)
                location = sectorName;
            if (ship.Docked)
            {
                var station = session?.WorldDirectory?.Stations.FirstOrDefault(
                    value => (long)value.SectorId == ship.SectorId &&
                        (long)value.StationId == ship.StationId);
                location += " · " + (station != null && station.NameByLocale.TryGetValue(
                    "en", out var stationName) ? stationName : "Station " + ship.StationId);
            }
            else location += " · in flight";
            card.Q<Label>("FleetLocation").text = location;
            card.Q<Label>("FleetCargo").text = ship.Cargo.Count == 0
                ? "Cargo bay empty" : "Cargo: " + string.Join(", ", ship.Cargo.Select(value =>
                    ResourceDisplayCatalog.GetName(value.Key) + " " +
                    value.Value.ToString("0.##", CultureInfo.InvariantCulture) + " SCU"));
            // Max health falls back to the source value only for the active ship; an unknown
            // maximum shows a dash instead of a percentage.
            var maxHealth = ship.MaxHealth > 0 ? ship.MaxHealth : active ? f2Source?.LocalMaxHealth ?? 0 : 0;
            card.Q<Label>("FleetHealth").text = "INTEGRITY " +
                (maxHealth > 0 ? F2ShipReadoutModel.Percent(ship.Health / maxHealth) : "—");
            card.Q<Label>("FleetState").text = active ? "ACTIVE" : "CONTROL AVAILABLE";
            card.Q<Button>("FleetSwitch").text = active ? "IN CONTROL" : "TAKE CONTROL";
            var preparing = preparation?.HasOverlay == true;
            // Taking control is blocked for the active ship, during preparation, and while a
            // switch is pending; Activate checks the same state again at run time.
            card.Q<Button>("FleetSwitch").SetEnabled(
                !active && !preparing && session?.FleetSwitchPending != true);
            binding.PrimaryHint = preparing ? "Waiting" : active ? "In control" : "Take control";
            binding.Activate = () =>
            {
                if (!active && preparation?.HasOverlay != true &&
                    session?.FleetSwitchPending != true)
                {
                    FleetSwitchRequested?.Invoke(ship.ShipInstanceId);
                }
            };
            // The inline preparation panel shows only on the target ship's card and only when the
            // preparation does not use a dedicated sky.
            var showPreparation = preparing &&
                !preparation.UsesDedicatedSky &&
                preparation.TargetShipId == ship.ShipInstanceId;
            Display(card.Q("FleetPreparation"), showPreparation);
            if (showPreparation)
            {
                card.Q<Label>("FleetPreparationStage").text = preparation.IsCommitted &&
                    preparation.RequestId == 0 ? "Preparing replacement ship" :
                    preparation.Stage == FleetPreparationStage.PreparingEnvironment
                        ? "Подготовка окружения"
                        : "Подключение к кораблю";
                card.Q<Label>("FleetPreparationError").text = PreparationError(preparation);
                var retry = card.Q<Button>("FleetPreparationRetry");
                Display(retry, preparation.Error != FleetPreparationError.None);
                retry.SetEnabled(preparation.Error != FleetPreparationError.None);
                Display(card.Q("FleetPreparationCancel"), preparation.CanCancel);
                card.Q<Button>("FleetPreparationCancel").SetEnabled(preparation.CanCancel);
            }
            UpdateFleetF2(binding, ship, active);
            return binding;
        }

        /// <summary>
        /// Wraps a preparation button so it acts only while enabled and while an overlay is
        /// present.
        /// </summary>
        void RegisterFleetPreparationAction(CardBinding card, string name, Action action)
        {
            var button = card.Container.Q<Button>(name);
            Action clicked = () =>
            {
                if (button.enabledInHierarchy && preparation?.HasOverlay == true)
                    action();
            };
            button.clicked += clicked;
            card.ClickedActions.Add((button, clicked));
        }

        /// <summary>
        /// A committed preparation with request id 0 and an error gets the fixed replacement
        /// message; otherwise the error message is shown, mapped from codes for rejections.
        /// </summary>
        static string PreparationError(FleetPreparationState state)
        {
            if (!state.IsCommitted || state.RequestId != 0 ||
                state.Error == FleetPreparationError.None)
                return state.Error != FleetPreparationError.Rejected ? state.ErrorMessage
                    : state.ErrorMessage == "save_failed"
                    ? "Не удалось сохранить прогресс. Управление не изменилось."
                    : state.ErrorMessage == "not_sent"
                    ? "Запрос не отправлен. Управление не изменилось."
                    : "Корабль недоступен. Управление не изменилось.";
            return "Replacement selected. Waiting for its snapshot, model, camera or environment. Retry preparation.";
        }

        /// <summary>
        /// Creates or updates a project card; completed projects launch, others can be set as
        /// current.
        /// </summary>
        CardBinding UpdateProject(ProjectCardRow row)
        {
            var binding = cards.Find(existing => existing.Id == row.ProjectId);
            if (binding == null)
            {
                var container = CreateCard(projectTemplate, "ProjectCard", "project-card");
                binding = RegisterCard(container, container.Q("ProjectCard"),
                    row.ProjectId, container.Q<Button>("ProjectSetCurrent"));
                binding.Activate = () => RequestProject(row.ProjectId);
            }
            var card = binding.Container;
            var cardRoot = card.Q<VisualElement>("ProjectCard");
            var setCurrent = card.Q<Button>("ProjectSetCurrent");
            var completed = row.State == RestorationProjectStateProto.RestorationProjectStateCompleted;
            var canLaunch = ProjectActionPolicy.CanLaunch(session, row.ProjectId);
            setCurrent.text = completed ? "LAUNCH" : "SET AS CURRENT";
            setCurrent.EnableInClassList("station-action--positive", completed);
            binding.PrimaryHint = completed ? "Launch" : "Set as current";
            // The layout is marked changed when the current or multiple-requirements class is
            // about to flip, since both alter card size.
            contentLayoutChanged |= cardRoot.ClassListContains("project-card--current")
                != row.IsCurrent | cardRoot.ClassListContains("project-card--multiple")
                != (row.Requirements.Count > 1);
            cardRoot.EnableInClassList("project-card--multiple", row.Requirements.Count > 1);
            cardRoot.EnableInClassList("project-card--current", row.IsCurrent);
            cardRoot.EnableInClassList(
                "project-card--blocked", row.State == RestorationProjectStateProto.RestorationProjectStateBlocked);
            card.Q<Label>("ProjectName").text = row.Name;
            card.Q<Label>("ProjectKind").text = row.KindText;
            card.Q<Label>("ProjectSector").text = row.SectorName;
            card.Q<Label>("ProjectState").text = row.StateText;
            Display(card.Q("ProjectKind"), !row.IsCurrent && !string.IsNullOrEmpty(row.KindText));
            Display(card.Q("ProjectSector"), !row.IsCurrent && !string.IsNullOrEmpty(row.SectorName));
            Display(card.Q("ProjectCurrentChip"), row.IsCurrent);
            Display(card.Q("ProjectAffordability"), row.CanRestoreNow);
            Display(card.Q("ProjectCurrentIndicator"), row.IsCurrent && !completed);
            Display(card.Q("ProjectFlightTarget"),
                row.IsCurrent && row.IsFlightTarget);
            Display(setCurrent, completed || row.CanSetCurrent);
            setCurrent.SetEnabled(completed ? canLaunch : row.CanSetCurrent);
            Display(card.Q("ProjectUnavailableIndicator"),
                !row.IsCurrent && row.State == RestorationProjectStateProto.RestorationProjectStateBlocked);
            SetDashedBorder(binding, card.Q("ProjectUnavailableIndicator"),
                !row.IsCurrent && row.State == RestorationProjectStateProto.RestorationProjectStateBlocked);
            card.Q<Label>("ProjectRequirementsHeading").text = row.RequirementsHeading;
            card.Q<Label>("ProjectRequirementsLegend").text = row.RequirementsLegend;
            var resources = card.Q<VisualElement>("ProjectRequirements");
            // Requirement rows are reused: extras are removed from the end and missing rows cloned
            // from the template.
            contentLayoutChanged |= resources.childCount != row.Requirements.Count;
            while (resources.childCount > row.Requirements.Count)
                resources.RemoveAt(resources.childCount - 1);
            for (var index = 0; index < row.Requirements.Count; index++)
            {
                var source = row.Requirements[index];
                if (index >= resources.childCount)
                    resources.Add(requirementTemplate.CloneTree());
                var target = resources[index];
                target.Q<Label>("RequirementName").text = source.Name;
                target.Q<Label>("RequirementQuantity").text = source.QuantityText;
                target.Q<Label>("RequirementQuantity").EnableInClassList("requirement-row__quantity--affordable", source.IsAffordable);
                // Progress width is the fraction as a percentage, for example 0.4 gives 40%.
                target.Q<VisualElement>("RequirementProgress").style.width =
                    Length.Percent(source.Fraction * 100f);
            }
            return binding;
        }

        /// <summary>
        /// Rebuilds the project view to check the row's current state before calling launch or
        /// set-current; only docked or in-flight sessions with a snapshot proceed.
        /// </summary>
        void RequestProject(int projectId)
        {
            if (session == null || !session.HasReceivedSnapshot ||
                (session.LocationState != LocationState.Docked &&
                    session.LocationState != LocationState.InFlight)) return;
            foreach (var row in ProjectsScreenViewModel.Build(
                ProjectsScreenBinding.BuildInput(session, renderStore)).Cards)
            {
                if (row.ProjectId != projectId) continue;
                if (row.State == RestorationProjectStateProto.RestorationProjectStateCompleted)
                {
                    if (ProjectActionPolicy.CanLaunch(session, projectId))
                        launchProject(projectId);
                }
                else if (row.CanSetCurrent) setCurrentProject(projectId);
                break;
            }
        }

        /// <summary>
        /// Distance in metres from the ship to an active or available contract; null without a ship
        /// position, session or matching contract.
        /// </summary>
        float? DistanceOf(uint contractId, bool active)
        {
            if (shipPosition == null || session == null) return null;
            if (active)
            {
                if (session.ActiveContract?.ContractId != contractId) return null;
                return ContractDistance.Metres(renderStore, shipPosition.Value,
                    session.ActiveContract);
            }
            foreach (var contract in session.AvailableContracts)
            {
                if (contract.ContractId == contractId)
                    return ContractDistance.Metres(renderStore, shipPosition.Value, contract);
            }
            return null;
        }

        /// <summary>
        /// Docked or docking means the cargo was taken here; any other or null location says it
        /// will be taken at the next dock.
        /// </summary>
        internal static string FailedReason(LocationState? location) =>
            location is LocationState.Docked or LocationState.Docking ?
            "Time ran out — the cargo was confiscated at this station." :
            "Time ran out — the cargo will be confiscated the next time you dock.";

        static void Display(VisualElement element, bool visible) =>
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>
        /// Clones the frame and the contents into it, then moves the contents' main and aside
        /// children into the frame slots; it marks the layout as changed.
        /// </summary>
        TemplateContainer CreateCard(VisualTreeAsset contents, string name, string typeClass)
        {
            contentLayoutChanged = true;
            var frame = cardFrameTemplate.CloneTree();
            frame.AddToClassList("station-card-slot");
            var card = frame.Q<VisualElement>("CardFrame");
            card.name = name;
            card.AddToClassList(typeClass);
            contents.CloneTree(frame);
            FillSlot(frame.Q<VisualElement>("CardMain"), frame.Q<VisualElement>("MainContents"));
            FillSlot(frame.Q<VisualElement>("CardAside"), frame.Q<VisualElement>("AsideContents"));
            return frame;
        }

        /// <summary>
        /// Moves children one by one until the container is empty, then detaches the emptied
        /// container.
        /// </summary>
        static void FillSlot(VisualElement slot, VisualElement contents)
        {
            while (contents.childCount > 0) slot.Add(contents[0]);
            contents.RemoveFromHierarchy();
        }

        internal static VisualTreeAsset RequireTemplate(VisualTreeAsset root, string name) =>
            FindTemplate(root, name) ?? throw new InvalidOperationException(
                "Station template missing: " + name);

        /// <summary>
        /// Depth-first search of the template and its dependencies by name, returning the first
        /// match.
        /// </summary>
        static VisualTreeAsset FindTemplate(VisualTreeAsset root, string name)
        {
            if (root.name == name) return root;
            foreach (var dependency in root.templateDependencies)
            {
                var found = FindTemplate(dependency, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Selection and scroll kept per section; Clear resets both to nothing selected and the
        /// top.
        /// </summary>
        sealed class ListState
        {
            public long? SelectedId;
            public Vector2 Scroll;
            public void Clear() { SelectedId = null; Scroll = Vector2.zero; }
        }

        /// <summary>
        /// Links a card's id, elements and handlers, so reuse, selection and release can find them
        /// by id.
        /// </summary>
        sealed class CardBinding
        {
            public readonly long Id;
            public readonly TemplateContainer Container;
            public readonly VisualElement Root;
            public readonly EventCallback<ClickEvent> Clicked;
            public readonly Button ActionButton;
            /// <summary>
            /// Handlers added through Button.clicked, removed with -= in ReleaseCard.
            /// </summary>
            public readonly List<(Button Button, Action Action)> ClickedActions = new List<(Button, Action)>();
            public EventCallback<ClickEvent> ActionClicked;
            /// <summary>
            /// ClickEvent callbacks on inner buttons, unregistered in ReleaseCard.
            /// </summary>
            public readonly List<(Button Button, EventCallback<ClickEvent> Action)> OtherActions =
                new List<(Button, EventCallback<ClickEvent>)>();
            public readonly List<IDisposable> Decorations = new List<IDisposable>();
            public string PrimaryHint = "Set as current";
            public Action Activate;
            public StationDashedBorder DashedBorder;

            public CardBinding(long id, TemplateContainer container, VisualElement root,
                EventCallback<ClickEvent> clicked, Button actionButton)
            {
                Id = id; Container = container; Root = root; Clicked = clicked;
                ActionButton = actionButton;
            }
        }
        /// <summary>
        /// Ties a deadline label and separator to the deadline time, with the accept button to
        /// disable when an offer expires.
        /// </summary>
        readonly struct DeadlineBinding
        {
            public readonly Label Label;
            public readonly VisualElement Separator;
            public readonly double DeadlineGameTimeS;
            public readonly Button AcceptButton;

            public DeadlineBinding(Label label, VisualElement separator,
                double deadlineGameTimeS, Button acceptButton)
            {
                Label = label;
                Separator = separator;
                DeadlineGameTimeS = deadlineGameTimeS;
                AcceptButton = acceptButton;
            }
        }
    }
}
