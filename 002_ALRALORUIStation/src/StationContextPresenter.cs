/*
 * Builds and fills the three context panels on a station workspace rail: a current panel, an
 * onsite panel and an explanation panel, each cloned from one "ContextPanel" template through the
 * nested Panel type. Render chooses content by section. It blanks all three panels for fuel and
 * repair sections when the F2 readout is not legacy, writes fleet text directly, and otherwise
 * calls ConfigureContents, which rebuilds the fixed copy only when the projects or open-space mode
 * changes, before writing live values. In open space it fills flight rows for the active contract,
 * and RefreshDeadlines recomputes the time-left row from the stored deadline, so it can be called
 * between renders. SetServiceAdvice appends refuel and repair hints to the onsite panel.
 */
using System.Linq;
using ALRALOR.Network.F2;
using ALRALOR.Network.Session;
using ALRALOR.Network.Project;
using ALRALOR.Network.Contract;
using ALRALOR.Network.World;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Station
{
    internal sealed class StationContextPresenter : System.IDisposable
    {
        /// <summary>
        /// Created in this order in the constructor, so they are added to the rail in this order.
        /// </summary>
        private readonly Panel current, onsite, explanation;
        /// <summary>
        /// Nullable so that setting it to null forces the next ConfigureContents call to rebuild,
        /// because null never equals the bool it is compared with.
        /// </summary>
        private bool? configuredForProjects;
        private bool configuredForOpenSpace;
        /// <summary>
        /// These labels are non-null only after an open-space build; every rebuild resets them to
        /// null first, and RefreshDeadlines relies on that null check.
        /// </summary>
        private Label flightCargo, flightDestination, flightDeadline;
        /// <summary>
        /// Parent row of the deadline label, so the whole row, caption included, can be hidden when
        /// a contract has no deadline.
        /// </summary>
        private VisualElement flightDeadlineRow;
        private Label flightPayment;
        /// <summary>
        /// Deadline game time of an accepted contract, or null otherwise; kept so RefreshDeadlines
        /// can recompute the remaining time without the session.
        /// </summary>
        private double? flightDeadlineTime;
        public StationContextPresenter(UnityEngine.UIElements.VisualElement rail, UnityEngine.UIElements.VisualTreeAsset templates)
        {
            var template = StationWorkspacePresenter.RequireTemplate(templates, "ContextPanel");
            current = new Panel(rail, template, "CurrentContextPanel");
            onsite = new Panel(rail, template, "OnsiteContextPanel");
            explanation = new Panel(rail, template, "JobOrProjectContextPanel");
            current.Root.AddToClassList("context-panel--accent");
            explanation.Slot.AddToClassList("context-panel-slot--bottom");
            current.Value.name = "CurrentContextValue";
            // Only the current panel shows the large value label; the other two hide it from the
            // start.
            onsite.Value.style.display = UnityEngine.UIElements.DisplayStyle.None;
            explanation.Value.style.display = UnityEngine.UIElements.DisplayStyle.None;
        }
        /// <summary>
        /// Removes any earlier advice label by name first, so repeated calls replace the hint
        /// instead of stacking copies.
        /// </summary>
        internal void SetServiceAdvice(PlayerSessionStore session, StationServicesProto services, F2ShipReadoutModel model)
        {
            var previous2 = onsite.Body.Q<Label>("ServiceAdvice"); previous2?.RemoveFromHierarchy();

            // No advice without a readout model, with a legacy readout, or when the session is not
            // docked.
            if (model == null || model.State == F2ReadoutState.Legacy ||
                session?.LocationState != LocationState.Docked) return;

            // Fuel counts as available when any resource id in the ship descriptor appears in the
            // station's fuel species list.
            var hasFuel = services != null && model.Descriptor != null &&
                          model.Descriptor.Resources.Any(r => services.FuelSpecies.Contains(r.Id));
            // Repair counts as available only when services exist and report a repair generation
            // above zero.
            var hasRepair = services?.RepairGeneration > 0;
            // With both services present, no advice is added and the old label stays removed.
            if (hasFuel & hasRepair) return;

            // Each missing service adds one line naming what F2ServiceDirectory.Nearest returns:
            // false asks for refuel, true for repair. The distance callback returns null for every
            // sector and station.
            var text = Paragraph((hasFuel ? string.Empty : "Compatible refuel: " + F2ServiceDirectory.Nearest(session.WorldDirectory, model.Descriptor, false, (sector, station) => default(double?)) + "\n") +
                                 (hasRepair ? string.Empty : "Compatible repair: " + F2ServiceDirectory.Nearest(session.WorldDirectory, model.Descriptor, true, (sector, station) => default(double?))));
            // This name is what the next call searches for when removing the old label.
            text.name = "ServiceAdvice";
            onsite.Body.Add(text);
            // Forces the onsite slot visible even if a previous Render hid it.
            onsite.Slot.style.display = UnityEngine.UIElements.DisplayStyle.Flex;
        }
        private void ConfigureContents(bool projects, bool openSpace)
        {
            // When the mode is unchanged, existing elements and flight label references are kept,
            // so Render only rewrites their text.
            if (configuredForProjects == projects && configuredForOpenSpace == openSpace) return;
            configuredForProjects = projects; configuredForOpenSpace = openSpace;
            flightPayment = null;
            flightCargo = flightDestination = flightDeadline = null;
            flightDeadlineRow = null;
            // Clearing all three bodies drops the old flight rows, which is why the references
            // above are nulled first.
            current.Body.Clear(); onsite.Body.Clear(); explanation.Body.Clear();
            onsite.Root.EnableInClassList("context-panel--information", projects);
            explanation.Root.EnableInClassList("context-panel--comparison", projects);
            explanation.Root.EnableInClassList("context-panel--soon", !projects);
            current.Root.EnableInClassList("context-panel--flight-job", openSpace);

            // Open-space layout: four flight rows go into the current panel empty, and Render
            // fills their text afterwards.
            if (openSpace)
            {
                current.Caption.text = "JOB IN PROGRESS"; current.Meta.text = "slot 1 of 1";
                flightCargo = AddFlightRow("Aboard", "FlightContractCargo");
                flightDestination = AddFlightRow("Deliver to", "FlightContractDestination");
                flightDeadline = AddFlightRow("Time left", "FlightContractDeadline");
                flightDeadline.AddToClassList("context-panel__flight-deadline");
                // AddFlightRow puts each value label inside its own row, so parent is that row
                // element.
                flightDeadlineRow = flightDeadline.parent;
                flightPayment = AddFlightRow("Payment", "FlightContractPayment");
                flightPayment.AddToClassList("context-panel__flight-payment");
                onsite.Root.AddToClassList("context-panel--information");
                onsite.Caption.text = "TWO DESTINATIONS, ONE NOSE";
                onsite.Body.Add(Paragraph("Both stay in force — a project takes the flight target, never the job slot."));
                explanation.Caption.text = "WHAT NEEDS DOCKING";
                var soon = new Label("<line-height=28.05>Credits go in at the structure itself, and new work is only offered at a station. Fully funded projects can be launched here.</line-height>");
                soon.AddToClassList("context-panel__soon-text");
                explanation.Body.Add(soon);
                return;
            }
            // Job-section layout: a numbered three-step guide, with the second and third steps
            // marked as following steps for spacing.
            if (!projects)
            {
                current.Caption.text = "CURRENT JOB"; current.Meta.text = "slot 1 of 1";
                current.Body.Add(Paragraph("An accepted job pins here above the list. The others grey out their Accept button and say why."));
                onsite.Caption.text = "HOW IT WORKS";
                onsite.Body.Add(Step("1", "Accept a job — its delivery station becomes your flight target."));
                var step2 = Step("2", "Undock and your nose is already on it, with a cue for a couple of seconds."); step2.AddToClassList("context-panel__step--after"); onsite.Body.Add(step2);
                var step3 = Step("3", "What you earn goes into projects — the list is in PROJECTS."); step3.AddToClassList("context-panel__step--after"); onsite.Body.Add(step3);
                var note = new Label("<line-height=24.8>No map in this build: your flight target is marked on screen, with its distance.</line-height>");
                note.AddToClassList("context-panel__how-note"); onsite.Body.Add(note);
                explanation.Caption.text = "SECTIONS MARKED SOON";
                var soon = new Label("<line-height=28.05>Storage, exchange and production keep their permanent places but do not open in this build. This is not «no such service here» — it is not built yet.</line-height>");
                soon.AddToClassList("context-panel__soon-text");
                explanation.Body.Add(soon);
                return;
            }
            // Projects layout: the meta text is cleared because Render writes "flight target"
            // there when it applies.
            current.Caption.text = "CURRENT PROJECT"; current.Meta.text = string.Empty;
            current.Body.Add(Paragraph("The object you pick becomes your flight target: after undocking the ship points straight at it. An accepted job is not cancelled by this."));
            onsite.Caption.text = "YOU PAY AT THE OBJECT";
            onsite.Body.Add(Paragraph("Nothing is paid from this page. Fully funded projects can be launched here."));
            var howTo = Paragraph("Fly to the Gate and put the credits in at the structure. Once all requirements are met, press Launch here or at the object.");
            howTo.AddToClassList("context-panel__paragraph--after"); onsite.Body.Add(howTo);
            explanation.Caption.text = "JOB OR PROJECT?";
            explanation.Body.Add(Comparison("Job", "someone else's work for money. One at a time, usually with a deadline.", false));
            var projectComparison = Comparison("Project", "your stake in the region. No deadline, and the result is permanent.", true);
            projectComparison.AddToClassList("context-panel__comparison--after"); explanation.Body.Add(projectComparison);
        }
        /// <summary>
        /// Sections are checked in a fixed order: F2 fuel or repair first, then fleet, then open
        /// space, jobs and projects.
        /// </summary>
        public void Render(PlayerSessionStore session, StationSectionKey section, bool openSpace = false, RenderSnapshotStore render = null, F2ShipReadoutModel f2 = null)
        {
            if (f2 != null && f2.State != F2ReadoutState.Legacy && (section == StationSectionKey.FuelCharge || section == StationSectionKey.Repair))
            {
                // Bodies are cleared without calling ConfigureContents, so the mode is reset to
                // null to force a full rebuild later.
                configuredForProjects = null; current.Body.Clear(); onsite.Body.Clear(); explanation.Body.Clear();
                current.Slot.style.display = onsite.Slot.style.display = explanation.Slot.style.display = DisplayStyle.None;
                current.Caption.text = current.Value.text = current.Meta.text = "";
                return;
            }
            if (section == StationSectionKey.Fleet)
            {
                // The fleet branch also resets the mode, since its plain labels replace whatever
                // ConfigureContents built.
                configuredForProjects = null; current.Body.Clear(); onsite.Body.Clear(); explanation.Body.Clear();
                current.Slot.style.display = onsite.Slot.style.display = explanation.Slot.style.display = DisplayStyle.Flex;
                current.Caption.text = "YOUR FLEET";
                // With no session, or no fleet entry matching the active id, the value shows
                // "Loading".
                var active = session?.Fleet.FirstOrDefault(value => value.ShipInstanceId == session.ActiveShipInstanceId);
                // If the hull resolves to a presentation, number 3 shows as its short name
                // followed by " #3"; otherwise it shows "SHIP #3".
                current.Value.text = active == null ? "Loading" : ShipPresentationCatalog.TryResolve(active.HullId, out var presentation) ? $"{presentation.ShortName} #{active.Number}" : $"SHIP #{active.Number}";
                current.Meta.text = "One ship under your control";
                current.Body.Add(new Label("Your other ships are stored at their saved locations."));
                onsite.Caption.text = "CONTROL TRANSFER"; onsite.Meta.text = openSpace ? "Whole fleet" : "Local filter available";
                onsite.Body.Add(new Label("Take control at any distance, including another sector. Docking, undocking and Gate transitions finish first."));
                explanation.Caption.text = "SHIP STATE"; explanation.Meta.text = string.Empty;
                explanation.Body.Add(new Label("Cargo, damage and equipment stay aboard each ship. Transferring control does not repair or refill it."));
                return;
            }
            var projects = section == StationSectionKey.Projects;
            // Open space forces projects to false, so the configured mode is always (false, true)
            // there.
            ConfigureContents(openSpace ? false : projects, openSpace);
            current.Slot.style.display = onsite.Slot.style.display = explanation.Slot.style.display = DisplayStyle.Flex;
            // Before any snapshot arrives, empty states show blank text instead of "Empty" or
            // "None".
            var snapshotReceived = session?.HasReceivedSnapshot ?? false;
            if (openSpace)
            {
                var active = session?.ActiveContract;
                var screenInput = ContractsScreenBinding.BuildInput(session, render);
                current.Root.RemoveFromClassList("context-panel--current");
                // No contract shows "Empty" once a snapshot has arrived and blank before that;
                // otherwise it shows the cargo name from the screen input.
                current.Value.text = active == null ? snapshotReceived ? "Empty" : string.Empty : ResourceDisplayCatalog.GetName(screenInput.ActiveCargoTypeId);
                // The amount aboard starts at zero and stays zero if no lookup finds the cargo
                // type.
                var carried = 0f; var carrier = active == null ? null : session.Fleet.FirstOrDefault(value => value.ShipInstanceId == active.CarrierShipInstanceId);
                // The else binds to the inner if: the session cargo hold is read only when a
                // contract exists but its carrier ship is not in the fleet.
                if (active != null) if (carrier != null) carrier.Cargo.TryGetValue(active.CargoTypeId, out carried); else session.CargoHold.Contents.TryGetValue(active.CargoTypeId, out carried);
                flightCargo.text = active == null ? "—" : $"{ResourceDisplayCatalog.GetName(screenInput.ActiveCargoTypeId)} · {ContractFormat.Scu(carried)}";
                flightDestination.text = active == null ? "—" : screenInput.ActiveDestinationName;
                flightPayment.text = ContractsScreenViewModel.Build(screenInput).ActiveCard?.PaymentText ?? "—";
                // Only an accepted contract keeps a deadline; every other state stores null.
                flightDeadlineTime = active?.LifecycleState == ContractLifecycleStateProto.ContractLifecycleStateAccepted ? active.DeadlineGameTimeS : default(double?);
                RefreshDeadlines(render);
                return;
            }
            if (!projects)
            {
                // The job section fills no body here; the value reads "Empty" only when a snapshot
                // has arrived and there is no active contract.
                current.Value.text = snapshotReceived && session?.ActiveContract == null ? "Empty" : string.Empty;
                current.Root.RemoveFromClassList("context-panel--current");
                return;
            }
            var model = ProjectsScreenViewModel.Build(ProjectsScreenBinding.BuildInput(session, render));
            // Starts as "None" only after a snapshot with project id 0; the first card marked
            // current overrides it in the loop below.
            var pinned = snapshotReceived && session?.CurrentProjectId == 0 ? "None" : string.Empty;
            var hasCurrent = false;
            var pinnedFlight = false;
            foreach (var row in model.Cards)
            {
                if (row.IsCurrent)
                {
                    pinned = row.Name;
                    hasCurrent = true;
                    pinnedFlight = row.IsFlightTarget;
                    break;
                }
            }
            current.Value.text = pinned;
            current.Meta.text = pinnedFlight ? "flight target" : string.Empty;
            // The accent class for a current project is applied only when a card actually matched.
            current.Root.EnableInClassList("context-panel--current", hasCurrent);
        }
        public void Dispose() { current.Dispose(); onsite.Dispose(); explanation.Dispose(); }
        public void RefreshDeadlines(RenderSnapshotStore render)
        {
            // No-op unless the open-space layout is built, since the deadline label exists only
            // then.
            if (!configuredForOpenSpace || flightDeadline == null) return;
            // A null deadline is not counted as absent, so the row stays visible and shows "—";
            // only a value that ContractFormat reports as absent hides it.
            var noDeadline = flightDeadlineTime.HasValue && ContractFormat.IsDeadlineAbsent(flightDeadlineTime.Value);
            flightDeadlineRow.style.display = noDeadline ? DisplayStyle.None : DisplayStyle.Flex;
            // Remaining time is measured against the latest server snapshot time; a missing render
            // store passes null.
            var remaining = flightDeadlineTime.HasValue && !noDeadline ? ContractFormat.RemainingDeadline(flightDeadlineTime.Value, render?.ServerSnapshotTimeMs) : string.Empty;
            // An empty result from RemainingDeadline falls back to "—".
            flightDeadline.text = noDeadline ? string.Empty : string.IsNullOrEmpty(remaining) ? "—" : remaining;
        }
        /// <summary>
        /// Adds a caption and value row to the current panel body and returns the value label,
        /// whose parent is that row.
        /// </summary>
        private Label AddFlightRow(string caption, string name)
        {
            var row = new VisualElement(); row.AddToClassList("context-panel__flight-row");
            var label = new Label(caption); label.AddToClassList("context-panel__flight-label");
            var value = new Label { name = name }; row.Add(label); row.Add(value);
            current.Body.Add(row);
            return value;
        }
        /// <summary>
        /// Wraps text in a line-height rich-text tag: 27.9 for steps and comparisons, 29.7 for
        /// plain paragraphs.
        /// </summary>
        private static Label Paragraph(string text, bool comparison = false)
        {
            var spacing = comparison ? "27.9" : "29.7";
            var label = new Label($"<line-height={spacing}>{text}</line-height>"); label.AddToClassList("context-panel__paragraph"); return label;
        }
        /// <summary>
        /// Row with a numbered badge beside a paragraph using the tighter spacing.
        /// </summary>
        private static VisualElement Step(string number, string text)
        {
            var row = new VisualElement(); row.AddToClassList("context-panel__step");
            var badge = new Label(number); badge.AddToClassList("context-panel__step-number");
            row.Add(badge); row.Add(Paragraph(text, true)); return row;
        }
        /// <summary>
        /// The project flag adds a modifier class to the label, so the two comparison rows differ
        /// only by that class.
        /// </summary>
        private static VisualElement Comparison(string kind, string text, bool project)
        {
            var row = new VisualElement(); row.AddToClassList("context-panel__comparison");
            var label = new Label(kind); label.AddToClassList("context-panel__comparison-label"); label.EnableInClassList("context-panel__comparison-label--project", project);
            row.Add(label); row.Add(Paragraph(text, true)); return row;
        }
        /// <summary>
        /// One cloned template instance attached to the rail, with its named parts looked up once.
        /// </summary>
        private sealed class Panel : System.IDisposable
        {
            public readonly TemplateContainer Slot;
            public readonly VisualElement Root;
            public readonly Label Caption, Meta, Value;
            public readonly VisualElement Body;
            private readonly StationBaselineRow baseline;
            public Panel(UnityEngine.UIElements.VisualElement rail, UnityEngine.UIElements.VisualTreeAsset template, string name)
            {
                Slot = template.CloneTree(); Slot.AddToClassList("context-panel-slot");
                // The inner panel is renamed so the three clones are distinguishable by name.
                Root = Slot.Q<VisualElement>("ContextPanel"); Root.name = name;
                Caption = Slot.Q<Label>("ContextCaption"); Meta = Slot.Q<Label>("ContextMeta");
                Value = Slot.Q<Label>("ContextValue"); Body = Slot.Q<VisualElement>("ContextBody");
                // The baseline row is owned here and disposed with the panel.
                baseline = new StationBaselineRow(Root.Q<VisualElement>(className: "context-panel__heading"));
                rail.Add(Slot);
            }
            /// <summary>
            /// Detaches the slot from the rail, so disposing the presenter removes all three
            /// panels.
            /// </summary>
            public void Dispose() { baseline.Dispose(); Slot.RemoveFromHierarchy(); }
        }
    }
}
