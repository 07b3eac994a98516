/*
 * Exercises the F2 ship thermal route end to end in NUnit tests. Each test builds a GameWorld
 * whose F2 adapter draws from a profile catalog and a caching descriptor source, creates a piloted
 * ship, and admits or binds it to an F2ShipRuntimeStore. It then steps at 1/30 s and compares
 * entity mass, store ticks, resource mass, governor evidence, descriptor bytes, checkpoints and
 * TTX against the resolved package. Every test destroys its world's entities in a finally block.
 */
using System.Security.Cryptography;
using Google.Protobuf;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.PowerThermal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
namespace ALRALOR.Shared.Tests.ECS;
[TestFixture]
public sealed class F2Thermal034RouteTests
{
    /// <summary>
    /// Fills the static ship catalog and fixed presets fresh for each test case; Pilot and the
    /// default-boot test resolve presets from them.
    /// </summary>
    [SetUp] public void SetUp() {
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
    }
    /// <summary>
    /// Clears both static registries so content loaded for one test case does not carry into the
    /// next.
    /// </summary>
    [TearDown] public void TearDown() { ShipCatalog.Reset(); FixedShipPresets.Reset(); }
    /// <summary>
    /// Loads a new profile catalog on every call from the directory that F2Thermal034PortTests
    /// exposes.
    /// </summary>
    static F2ShipProfileCatalog Catalog() => F2ShipProfileLoader.LoadFromDirectory(F2Thermal034PortTests.DirectoryPath);
    /// <summary>
    /// Builds a 1,000,000 m square world with a 5000 m/s CPrime and a fixed 1/30 s step, and gives
    /// it an F2 adapter in Qualification use with a 3 K environment.
    /// </summary>
    static GameWorld World(F2ShipRuntimeStore store, F2ShipProfileCatalog catalog) => new(
        new() { WorldWidth_m=1_000_000, WorldHeight_m=1_000_000, CPrime_mps=5000 }, 1/30f, false,
        f2Adapter: F2GameAdapterOptions.FromCatalog(store, catalog, F2ProfileUse.Qualification,
            new(){ temperatureK=3 }, "Normal", DescriptorSource()));
    /// <summary>
    /// Returns a closure that packages each profile at most once per (ProfileId, Revision) key.
    /// Each call makes its own cache, so two sources never share package instances.
    /// </summary>
    static Func<F2FlightProfile, F2ShipDescriptorPackage> DescriptorSource() {
        var cache = new Dictionary<(string, string), F2ShipDescriptorPackage>();
        return profile => {
            var key = (profile.ProfileId, profile.Revision);
            // On a miss the chained assignment stores the new package and also returns it, so
            // later calls with the same key get the same reference.
            if (!cache.TryGetValue(key, out var result)) cache[key] = result = F2ShipDescriptorWire.Package(profile, F2ProfileUse.Qualification);
            return result;
        };
    }
    /// <summary>
    /// Resolves the active ship's preset by preset id, revision and hull, spawns it at the origin,
    /// runs connection acceptance, then attaches the fleet; callers admit the fleet afterwards.
    /// </summary>
    static GameEntity Pilot(GameWorld world, OwnedFleetData fleet) {
        var ship = fleet.Ship(fleet.ActiveShipInstanceId); var preset = FixedShipPresets.Resolve(ship.PresetId, ship.PresetRevision, ship.HullId);
        var e = EntityFactory.CreateShip(world.Context, preset, Vector2.Zero, 0, 1);
        new SessionLifecycleSystem(world.Context).OnConnectionAccepted(e, "Pilot", preset, 1000);
        e.AddOwnedFleet(fleet);
        return e;
    }

    [TestCase("strizh","strizh"), TestCase("f1_pony_fixed","diesel_pony"), TestCase("f1_mir_fixed","severin_mir")]
    public void RealAdmissionAndThirtyHzUseAssemblyAndActualStocks(string preset, string hull) {
        // Resolves the current Qualification package at preset revision 1 for the preset and hull
        // pair.
        var catalog = Catalog(); var package = catalog.Resolve(preset, 1, hull, F2ProfileUse.Qualification);
        // Single-ship fleet; the instance id reappears as the second part of the runtime key
        // below.
        var fleet = new OwnedFleetData { ActiveShipInstanceId="port:ship", Ships=[new(){ ShipInstanceId="port:ship", PresetId=preset, PresetRevision=1, HullId=hull }] };
        var store = new F2ShipRuntimeStore(); var world = World(store, catalog);
        try {
            var e = Pilot(world, fleet); F2FleetAdmission.Admit(world, e, fleet, "port", false, 1000);
            var key = new F2RuntimeKey("port", "port:ship");
            // Expected mass is the flight dry mass plus the store's resource mass, cast from
            // double to float as the entity stores it.
            Assert.That(e.mass.Mass_kg, Is.EqualTo(package.FlightDryMassKg + (float)store.ResourceMassKg(key)));
            // The hull keeps dry mass in tonnes, so 50 t must equal 50,000 kg in the package.
            Assert.That(e.shipConfig.Config.Hull.DryMass_t * 1000f, Is.EqualTo(package.FlightDryMassKg));
            // Snapshot taken before flight so fuel use can be measured from it; the first input
            // axis is set to full.
            var before = store.Snapshot(key); e.SetLastPilotInput(1,0,0,0);
            // Thirty 1/30 s steps make one simulated second; the tick check below expects one
            // store tick per Execute.
            for (int i=0;i<30;i++) world.Execute();
            Assert.That(store.Tick(key), Is.EqualTo(30));
            Assert.That(store.ResourceMassKg(key), Is.LessThan(package.Flight.ResourceMassKg(before)), "effort pays actual fuel");
            Assert.That(e.mass.Mass_kg, Is.EqualTo(package.FlightDryMassKg + (float)store.ResourceMassKg(key)));
            Assert.That(store.LastActualJ(key).Sum(x => x.energyJ), Is.GreaterThan(0));
            var evidence = store.LastStepEvidence(key).Governor;
            // Chemical energy per kilogram of resource, used to rebuild each engine package's
            // input energy.
            const double chemicalJPerKg = 43e6;
            foreach (var work in evidence.packages.Where(p => p.moduleId=="engine-march"))
            {
                double chemicalInputJ = work.resourceKg.Sum(r=>r.massKg)*chemicalJPerKg;
                // Example: 0.01 kg burned gives 430,000 J input; with 150,000 J useful output,
                // host heat must be 0.4 × 280,000 = 112,000 J.
                Assert.That(work.hostHeatJ, Is.EqualTo(.4 * (chemicalInputJ-work.usefulOutputJ)).Within(1e-6), "40% own engine losses after path, not 40% chemical input");
            }
            // Tolerance is 1e-6 J absolute plus 1e-10 of throughput; at 1e9 J throughput the
            // residual may reach 0.100001 J.
            Assert.That(System.Math.Abs(evidence.ledger.energyResidualJ), Is.LessThanOrEqualTo(1e-6+1e-10*evidence.ledger.energyThroughputJ));
            // The adapter's package source is the DescriptorSource closure given in World, so this
            // yields the same bytes the adapter publishes.
            var wire = world.F2Adapter!.PackageSource!(package.Flight);
            var decoded = F2ShipDescriptorProto.Parser.ParseFrom(wire.Bytes);
            Assert.That(decoded.ProfileId, Is.EqualTo(package.ProfileId));
            Assert.That(decoded.ProfileRevision, Is.EqualTo(package.Revision));
            // Wire module ids must be the governor's module ids in ordinal order, and the decoded
            // proto must keep that order.
            Assert.That(wire.ModuleIds, Is.EqualTo(package.Flight.Governor.modules.Select(m => m.id).OrderBy(id => id, StringComparer.Ordinal)));
            Assert.That(decoded.Modules.Select(m => m.Id), Is.EqualTo(wire.ModuleIds));
            using var sha = SHA256.Create();
            // The published digest must be the SHA-256 of exactly these wire bytes.
            Assert.That(wire.Sha256, Is.EqualTo(sha.ComputeHash(wire.Bytes)));
            var ttx = ALRALOR.Server.Network.MessageProcessor.BuildShipTtx(e, e.shipConfig.Config);
            Assert.That(ttx.MassKg, Is.EqualTo(e.mass.Mass_kg));
        } finally { world.Context.DestroyAllEntities(); }
    }

    [TestCase("strizh","strizh"), TestCase("f1_pony_fixed","diesel_pony"), TestCase("f1_mir_fixed","severin_mir")]
    public void CurrentAndHistoricalBindingPublishTheirOwnDescriptorAndTtx(string preset, string hull) {
        // currentSha carries the current iteration's digest into the historical one, which runs
        // second.
        var catalog = Catalog(); var descriptors = DescriptorSource(); byte[]? currentSha=null;
        foreach (var historical in new[]{false,true}) {
            var current = catalog.Resolve(preset,1,hull,F2ProfileUse.Qualification);
            // The historical pass pins the current profile id to the exact revision
            // q1-candidate.2; the current pass keeps the catalog default.
            var package = historical ? catalog.ResolveExact(preset,1,hull,current.ProfileId,"q1-candidate.2",F2ProfileUse.Qualification) : current;
            var ship = new OwnedShipData { ShipInstanceId="exact:ship", PresetId=preset, PresetRevision=1, HullId=hull };
            // Only the historical ship gets a saved F2 checkpoint; in the current pass ship.F2
            // stays null, so the boundary snapshot and its later check are both null.
            if (historical) ship.F2 = F2ShipCheckpointData.From(F2ShipCheckpointInitializer.Create(package.Flight, package.InitialState, ship.ShipInstanceId, false, 1000));
            var shipCheckpointAtBoundary = ship.F2?.CanonicalJson();
            var fleet = new OwnedFleetData { ActiveShipInstanceId=ship.ShipInstanceId, Ships=[ship] };
            var store = new F2ShipRuntimeStore(); var world = World(store, catalog);
            try {
                var e = Pilot(world, fleet); F2FleetAdmission.Admit(world,e,fleet,"exact",historical,1000);
                var key = new F2RuntimeKey("exact", ship.ShipInstanceId);
                // Runtime checkpoint captured before publishing, so the check below can show that
                // building the binding leaves store state unchanged.
                var before = F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(key).ToTree());
                var binding = F2ContextBindingWire.Build(e, world.F2Adapter!, 7);
                // Serializes the descriptor message and parses it back as a ServerMessageProto, so
                // the checks cover the full wire round trip, including the nested descriptor
                // bytes.
                var packet = ServerMessageProto.Parser.ParseFrom(F2ShipDescriptorWire.Message(binding.Descriptor).ToByteArray());
                var decoded = F2ShipDescriptorProto.Parser.ParseFrom(packet.F2ShipDescriptor.Descriptor_);
                var ttx = ALRALOR.Server.Network.MessageProcessor.BuildShipTtx(e, e.shipConfig.Config);
                // Assert.Multiple reports every failed check in the block together instead of
                // stopping at the first.
                Assert.Multiple(() => {
                    Assert.That(store.Profile(key).Revision, Is.EqualTo(package.Revision));
                    Assert.That(decoded.ProfileRevision, Is.EqualTo(package.Revision));
                    Assert.That(binding.Binding.DescriptorSha256, Is.EqualTo(packet.F2ShipDescriptor.DescriptorSha256));
                    // The initial flight section is expected to cover offset 1 right after
                    // admission, before any world step.
                    Assert.That(binding.Binding.InitialFlight.LastCoveredOffset, Is.EqualTo(1));
                    Assert.That(decoded.Modules.Select(m=>m.Id), Is.EqualTo(binding.Descriptor.ModuleIds));
                    Assert.That(ttx.MassKg, Is.EqualTo(package.FlightDryMassKg + (float)store.ResourceMassKg(key)));
                    Assert.That(ttx.ThrustForwardN, Is.EqualTo(package.Flight.AssemblyTtx.ForwardN));
                    Assert.That(F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(key).ToTree()), Is.EqualTo(before), "read-only E′ publication");
                    Assert.That(ship.F2?.CanonicalJson(), Is.EqualTo(shipCheckpointAtBoundary), "no saved identity restamp");
                });
                // Calls the test's own source twice; the same reference proves a cache hit for
                // this profile and revision.
                var cached = descriptors(store.Profile(key)); Assert.That(ReferenceEquals(cached, descriptors(store.Profile(key))), Is.True);
                // If the key held only ProfileId, the historical lookup would return the current
                // package and the digests would match.
                if (!historical) currentSha = cached.Sha256; else Assert.That(cached.Sha256, Is.Not.EqualTo(currentSha), "exact revision is part of the descriptor cache key");
            } finally { world.Context.DestroyAllEntities(); }
        }
    }

    [Test] public void HistoricalSaveReopenContinuesExactProfileAndNextDecision() {
        var catalog=Catalog(); var fleet=OwnedFleetData.Starter("old:ship");
        // Pins every starter ship to revision q1-candidate.2 of its current profile id and seeds
        // its saved checkpoint from that exact package.
        foreach (var ship in fleet.Ships){var p=catalog.ResolveExact(ship.PresetId,ship.PresetRevision,ship.HullId,catalog.Resolve(ship.PresetId,ship.PresetRevision,ship.HullId,F2ProfileUse.Qualification).Flight.ProfileId,"q1-candidate.2",F2ProfileUse.Qualification); ship.F2=F2ShipCheckpointData.From(F2ShipCheckpointInitializer.Create(p.Flight,p.InitialState,ship.ShipInstanceId,false,1000));}
        var s1=new F2ShipRuntimeStore(); var w1=World(s1,catalog); var s2=new F2ShipRuntimeStore(); var w2=World(s2,catalog);
        try {
            var e=Pilot(w1,fleet); F2FleetAdmission.Admit(w1,e,fleet,"one",true,1000);
            // Thirteen steps with a steady input pattern give the first world state worth saving.
            e.SetLastPilotInput(.5f,0,0,.1f); for(int i=0;i<13;i++)w1.Execute();
            // Writes each ship's runtime checkpoint back into the fleet as its saved document.
            foreach(var ship in fleet.Ships) ship.F2=F2ShipCheckpointData.From(s1.Checkpoint(new("one",ship.ShipInstanceId)));
            var bytes=string.Join("|",fleet.Ships.Select(s=>s.F2!.CanonicalJson()));
            // The clone's checkpoints are reparsed from canonical JSON, as a save reopened from
            // text would be.
            var reopened=fleet.Clone(); foreach(var s in reopened.Ships)s.F2=new(F2JsonTree.Parse(s.F2!.CanonicalJson()));
            var next=Pilot(w2,reopened); F2FleetAdmission.Admit(w2,next,reopened,"two",true,1000);
            var a=new F2RuntimeKey("one",fleet.ActiveShipInstanceId); var b=new F2RuntimeKey("two",fleet.ActiveShipInstanceId);
            Assert.That(s2.Profile(b).Revision,Is.EqualTo("q1-candidate.2")); Assert.That(next.shipConfig.Config.Hull.DryMass_t,Is.EqualTo(50));
            // Copies momentum, mass and inertia so the next step in each world starts from the
            // same physical state; otherwise the checkpoint comparison would mix in different
            // motion.
            next.ReplaceMomentum(e.momentum.Linear,e.momentum.Angular); next.mass.Mass_kg=e.mass.Mass_kg; next.mass.Inertia_kgm2=e.mass.Inertia_kgm2;
            next.SetLastPilotInput(.5f,0,0,.1f); w1.Execute(); w2.Execute();
            Assert.That(F2ShipCheckpointV1.CanonicalJson(s1.Checkpoint(a).ToTree()),Is.EqualTo(F2ShipCheckpointV1.CanonicalJson(s2.Checkpoint(b).ToTree())));
            // The reopened fleet's documents must still match the saved text after admission and
            // one step in the second world.
            Assert.That(string.Join("|",reopened.Ships.Select(s=>s.F2!.CanonicalJson())),Is.EqualTo(bytes),"admission and stepping do not restamp the saved document");
        } finally { w1.Context.DestroyAllEntities(); w2.Context.DestroyAllEntities(); }
    }

    [Category("LeftOut")]
    [Test] public void PaidActivePanelAutomaticallyWorksInRealFlightAndEarnsUsefulGain() {
        var package = F2PaidPanelTests.Package(); var g = package.Flight.Governor;
        // Same governor, axes, resources and costs, but with a zero-watt request appended for the
        // paid panel.
        var explicitOff = F2FlightProfile.Create(g,"bench: same installed active-S; explicit OFF request",package.Flight.Forward,package.Flight.Reverse,
            package.Flight.Lateral,package.Flight.Yaw,g.resources.Select(r=>r.id),
            package.Flight.ServiceRequests.Append(new() { id="paid-panel", requestedW=0 }),package.Flight.Durability,
            package.Flight.GeneratorDispatch,package.HangarContact,package.Flight.AssemblyTtx);
        (double useful, double fuel, double peak, double pumpJ) efv(F2FlightProfile profile) {
            var store=new F2ShipRuntimeStore(); var key=new F2RuntimeKey("panel","ship"); var state=package.InitialState(7);
            // Starting ship energy is heat capacity times 490, matching the 490 that heatMax
            // starts from.
            state.shipEnergyJ = profile.Governor.ship.heatCapacityJPerK.value * 490d;
            Assert.That(state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed, Is.False, "actual package initializer starts new contract closed");
            store.Seed(key,profile,state);
            // The adapter is built directly around the seeded store, with no descriptor source,
            // and the ship is bound by key instead of admitted from a fleet.
            var w=new GameWorld(new(){WorldWidth_m=1e9f,WorldHeight_m=1e9f,CPrime_mps=5000},1/30f,false,
                f2Adapter:new(store,new(){ temperatureK=3 },"Normal",null,null,null,F2ProfileUse.Qualification,null));
            try {
                var a=FixedShipPresets.Resolve("strizh",1,"strizh");
                var e=EntityFactory.CreateShip(w.Context,a,Vector2.Zero,0,1);
                new SessionLifecycleSystem(w.Context).OnConnectionAccepted(e,"Pilot",a,1000);
                e.ReplaceFlightAssist(false);
                store.Bind(w,e,key);
                double total=0,heatMax=490,pump=0;
                // 18,000 steps are 600 s; thrust is on for the first 600 steps of each 1200-step
                // cycle, e.g. i=700 gives 700 ≥ 600, so thrust is off.
                for(int i=0;i<18000;i++){e.SetLastPilotInput(i%1200<600?1:0,0,0,0);w.Execute();var s=store.LastStepEvidence(key);
                    total+=s.ActualJ.Sum(x=>x.energyJ);pump+=s.Governor.packages.Where(x=>x.moduleId=="paid-panel").Sum(x=>x.electricJ);
                    heatMax=System.Math.Max(heatMax,GovernorIntegratorV03.ShipTemperature(g,s.Governor.state.shipEnergyJ,s.Governor.state.shipEnergyRemainderJ));
                    Assert.That(System.Math.Abs(s.Governor.ledger.energyResidualJ),Is.LessThanOrEqualTo(1e-6+1e-10*s.Governor.ledger.energyThroughputJ));}
                Assert.That(e.mass.Mass_kg,Is.EqualTo(package.FlightDryMassKg+(float)store.ResourceMassKg(key)));
                // Fuel burned is the package's initial fuel minus the resource mass left in the
                // store.
                return (total, package.InitialFuelKg - store.ResourceMassKg(key), heatMax, pump);
            } finally { w.Context.DestroyAllEntities(); }
        }
        var active=efv(package.Flight); var off=efv(explicitOff);
        Assert.That(active.pumpJ,Is.GreaterThan(0),"F2FlightStep has no explicit panel request; kernel policy supplies it");
        Assert.That(off.pumpJ,Is.Zero);
        // Example: 1000 J useful with the panel off requires more than 1020 J with it active.
        Assert.That(active.useful,Is.GreaterThan(off.useful*1.02),"active wins >2% useful propulsion after actual pump/generator/fuel/thermal costs");
        TestContext.WriteLine($"active-S gain={(active.useful/off.useful-1)*100}%; on/off fuel={active.fuel}/{off.fuel}; peak={active.peak}/{off.peak}; pumpJ={active.pumpJ}");
    }

    [Test] public void CurrentDefaultBootUsesAcceptedTtxAndKeepsF2Off() {
        var root=WorldContentTestSetup.DiscoveryRoot;
        // Loading must report at least three entries for this catalog name.
        Assert.That(ShipCatalogLoader.LoadCatalogOrFail(
                root.Resolve("ships"),"thermal034-current",
                root.Resolve("f2-ship-profiles")),
            Is.GreaterThanOrEqualTo(3));
        // Default options with no F2 adapter, so ships keep their preset physics.
        var world=new GameWorld(new(),1/30f,true); // intentionally null F2Adapter
        try {
            Assert.That(world.F2Adapter,Is.Null);
            foreach (var ship in OwnedFleetData.Starter("fresh").Ships) {
                var package=Catalog().Resolve(ship.PresetId,ship.PresetRevision,ship.HullId,F2ProfileUse.Qualification);
                var preset=FixedShipPresets.Resolve(ship.PresetId,ship.PresetRevision,ship.HullId);
                var e=EntityFactory.CreateShip(world.Context,preset,Vector2.Zero,0,1);
                // Without F2 the spawned mass is the flight dry mass alone, with no resource mass
                // added.
                Assert.That(e.mass.Mass_kg,Is.EqualTo(package.FlightDryMassKg));
                Assert.That(preset.AssemblyProfile!.ProfileRevision,Is.EqualTo("q1-accepted.5"));
                world.Execute();
                // After one step, the ship still has no power-thermal runtime attached.
                Assert.That(e.hasPowerThermalRuntime,Is.False);
            }
        } finally { world.Context.DestroyAllEntities(); }
    }
}
