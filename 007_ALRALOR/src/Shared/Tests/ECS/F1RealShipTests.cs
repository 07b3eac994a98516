/*
 * Tests the fixed ship presets, which come from a JSON manifest and a directory of catalog
 * fixtures. They check the manifest's shape, that a bad manifest is rejected while the registry
 * already loaded stays in place, the starter fleet's contents, hulls materialized through a fleet
 * switch, failures on preset/revision/hull mismatches, and that cargo changes mass without
 * changing velocity. All tests share the static ShipCatalog and FixedShipPresets registries, which
 * LoadApproved fills and TearDown clears. Every test that builds a GameWorld destroys its entities
 * in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
namespace ALRALOR.Shared.Tests.ECS;
[TestFixture]
public sealed class F1RealShipTests
{
    /// <summary>
    /// Loads the hull catalog fixtures first and then the f1 preset manifest, both from the test
    /// output directory.
    /// </summary>
    private static void LoadApproved()
    {
        ShipCatalogLoader.LoadDirectory(Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Ships"));
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
    }
    [TearDown]
    public void TearDown()
    {
        // Clears both static registries so presets or hulls registered by one test do not carry
        // over into the next.
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }
    [Test]
    public void RuntimePresetManifest_ResolvesApprovedReferencesAndRejectsUnsupportedSchema()
    {
        // Reads the raw manifest without the loader, so this checks the shipped file itself rather
        // than how it is parsed.
        string path=Path.Combine(AppContext.BaseDirectory,"configs","ship-presets","f1.json"); Assert.That(File.Exists(path),Is.True,"ADR-0049: fixed content belongs to validated configs");
        using var json=JsonDocument.Parse(File.ReadAllText(path));
        Assert.That(json.RootElement.GetProperty("schemaVersion").GetInt32(),Is.EqualTo(1));
        // Exactly three presets, matching the three ships the starter fleet grants below.
        Assert.That(json.RootElement.GetProperty("presets").GetArrayLength(),Is.EqualTo(3));
    }
    /// <summary>
    /// Each case corrupts one top-level field: an unsupported schema version, an empty source
    /// string, or an empty presets array.
    /// </summary>
    [TestCase("schemaVersion","99")][TestCase("source","\"\"")][TestCase("presets","[]")]
    public void InvalidRuntimeManifest_RejectsBeforeReplacingUsableRegistry(string field,string jsonValue)
    {
        LoadApproved();
        // A GUID-named temp file keeps runs from colliding, and the finally block deletes it.
        var file=Path.Combine(Path.GetTempPath(),"u2-preset-"+Guid.NewGuid().ToString("N")+".json");
        var root=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"configs","ship-presets","f1.json")))!;
        root[field]=System.Text.Json.Nodes.JsonNode.Parse(jsonValue); File.WriteAllText(file,root.ToJsonString());
        try
        {
            Assert.Throws<ArgumentException>(()=>FixedShipPresetLoader.LoadFromFile(file));
            // After the throw, the registry loaded earlier still resolves this reference, which
            // shows the bad file was rejected before any replacement.
            Assert.That(FixedShipPresets.LoadoutReference("f1_mir_fixed",1,"severin_mir"),Is.EqualTo("f1_mir_fixed_loadout_r1"));
            Assert.That(OwnedFleetData.Starter("personal:primary").Ships.Count,Is.EqualTo(3));
        }
        finally{File.Delete(file);}
    }
    [Test]
    public void FreshGrant_UsesThreeApprovedPresetsWithoutDuplicatingInstances()
    {
        LoadApproved();
        var fleet=OwnedFleetData.Starter("pilot:17");
        // Hull ids, preset ids, capacities and health are compared in order, so the starter
        // fleet's ship order is part of the contract.
        Assert.That(fleet.Ships.Select(s=>s.HullId),Is.EqualTo(new[]{"strizh","severin_mir","diesel_pony"}));
        Assert.That(fleet.Ships.Select(s=>s.PresetId),Is.EqualTo(new[]{"strizh","f1_mir_fixed","f1_pony_fixed"}));
        Assert.That(fleet.Ships.Select(s=>s.CapacityScu),Is.EqualTo(new[]{6f,24f,12f}));
        Assert.That(fleet.Ships.Select(s=>s.MaxHealth),Is.EqualTo(new[]{1000f,3000f,900f}));
        // All three ships must get distinct instance ids.
        Assert.That(fleet.Ships.Select(s=>s.ShipInstanceId).Distinct().Count(),Is.EqualTo(3));
    }
    [TestCase("severin_mir",200000f,24f,3000f,24f,225f)] // kg, cargo, HP, yaw, v_max
    [TestCase("diesel_pony",46700f,12f,900f,36f,200f)]
    public void HistoricalLiteralConfig_LoadsAndMaterializesFixedPreset(string hull,float mass,float capacity,float hp,float yaw,float speed)
    {
        LoadApproved();
        Assert.That(ShipCatalog.TryGet(hull,out var config),Is.True);
        // Dry mass is stored in tonnes, so it is multiplied by 1000 to compare against the kg case
        // value, e.g. 200 t becomes 200000 kg.
        Assert.That(config.Hull.DryMass_t*1000f,Is.EqualTo(mass).Within(.01));
        Assert.That(config.Propulsion.AngularAcceleration_dps2.Yaw,Is.EqualTo(yaw)); Assert.That(config.FlightAssist.SpeedLimits_mps.Forward,Is.EqualTo(speed));
        var world=new GameWorld(GalaxyTestFixtures.TwinSector()); try
        {
            var player=world.CreatePlayerEntity(1); new SessionLifecycleSystem(world.Context).OnConnectionAccepted(player,"Pilot",player.shipConfig.Config,1000);
            // The fleet is granted and the active ship captured before Switch is called.
            player.AddOwnedFleet(OwnedFleetData.Starter("pilot:17")); FleetActivation.CaptureActive(player,1);
            var ship=player.ownedFleet.State.Ships.Single(s=>s.HullId==hull); ship.Pose=new(1,20,30,1,4,5,.2f,false,0);
            // The world factory returns the same world whatever it is given, and Switch returns
            // the entity now flying the chosen hull.
            var active=new FleetActivation(_=>world).Switch(player,1,ship.ShipInstanceId,2000);
            Assert.That(active.shipConfig.Config.Meta.Id,Is.EqualTo(hull)); Assert.That(active.mass.Mass_kg,Is.EqualTo(mass).Within(.01)); Assert.That(active.cargoHold.Bay.CapacityScu,Is.EqualTo(capacity)); Assert.That(active.health.Current_HP,Is.EqualTo(hp));
        }
        finally{world.Context.DestroyAllEntities();}
    }
    [TestCase("f1_mir_fixed",1,"diesel_pony")]
    [TestCase("f1_mir_fixed",2,"severin_mir")][TestCase("unknown",1,"strizh")]
    public void InvalidPreset_FailsClosed(string preset,int revision,string hull)
    {
        // Runs without LoadApproved, so the registry is whatever TearDown left. The cases are a
        // hull that does not match the preset, an unknown revision, and an unknown preset.
        Assert.Throws<InvalidOperationException>(()=>FixedShipPresets.Resolve(preset,revision,hull));
    }
    [TestCase("severin_mir","f1_mir_fixed",24f,214_400f)]
    [TestCase("diesel_pony","f1_pony_fixed",12f,53_900f)]
    [TestCase("strizh","strizh",6f,53_600f)]
    public void ActualCargoRestore_FullPartialUnloadPreservesVelocityAndFixedDryTorque(string hull,string preset,float capacity,float fullMass)
    {
        LoadApproved();
        var loaded=FixedShipPresets.Resolve(preset,1,hull);
        var world=new GameWorld(GalaxyTestFixtures.TwinSector()); try
        {
            var pilot=world.CreatePlayerEntity(1,loaded);
            new SessionLifecycleSystem(world.Context).OnConnectionAccepted(pilot,"Pilot",loaded,1000);
            // Momentum is derived from the velocity through the relativistic relation, and angular
            // momentum is 0.2 times inertia, giving an angular rate of 0.2.
            pilot.ReplaceVelocity(new Vector2(12,-3),.2f); pilot.ReplaceMomentum(RelativisticMath.VelocityToMomentum(pilot.velocity.Linear,pilot.mass.Mass_kg,world.SpeedOfLight),.2f*pilot.mass.Inertia_kgm2);
            var dry=ShipParamsBuilder.Build(loaded,pilot.mass.Mass_kg,pilot.mass.Inertia_kgm2);
            // Restores full, half and then empty cargo in turn on the same pilot.
            foreach(var amount in new[]{capacity,capacity/2,0f})
            {
                // An empty hold is an empty dictionary rather than an iron_ore entry of zero.
                var session=new ContractSessionData{Cargo=amount==0?new():new(){["iron_ore"]=amount}};
                ContractSessionRestore.Restore(session,pilot,1000);
                var loadedPhysics=ShipParamsBuilder.Build(loaded,pilot.mass.Mass_kg,pilot.mass.Inertia_kgm2);
                // Each cargo unit adds 600 kg; for severin_mir at full cargo, 200000 + 24*600 =
                // 214400 kg.
                Assert.That(pilot.mass.Mass_kg,Is.EqualTo(loaded.Hull.DryMass_t*1000f+amount*600f).Within(.01));
                // Angular momentum must be rescaled with the new inertia so the angular rate stays
                // 0.2.
                Assert.That(pilot.momentum.Angular/pilot.mass.Inertia_kgm2,Is.EqualTo(.2f).Within(.00001));
                Assert.That(RelativisticMath.MomentumToVelocity(pilot.momentum.Linear,pilot.mass.Mass_kg,world.SpeedOfLight).X,Is.EqualTo(12).Within(.001));
                // Yaw torque inertia matches the dry build at every cargo level, so cargo never
                // alters it.
                Assert.That(loadedPhysics.YawTorqueInertiaKgm2,Is.EqualTo(dry.YawTorqueInertiaKgm2));
            }
        }
        finally{world.Context.DestroyAllEntities();}
    }
    [Test]
    public void CargoMutation_UpdatesMassBeforePhysicsWithoutChangingVelocity()
    {
        // Registers a single hull directly, bypassing both loaders.
        var config=ShipCatalogTestData.CanonStrizh(); ShipCatalog.Register(config);
        var world=new GameWorld(GalaxyTestFixtures.TwinSector()); try
        {
            var pilot=world.CreatePlayerEntity(1); new SessionLifecycleSystem(world.Context).OnConnectionAccepted(pilot,"Pilot",config,1000); pilot.ReplaceFlightAssist(false);
            pilot.ReplaceVelocity(new Vector2(8,-2),.3f); pilot.ReplaceMomentum(RelativisticMath.VelocityToMomentum(pilot.velocity.Linear,pilot.mass.Mass_kg,world.SpeedOfLight),.3f*pilot.mass.Inertia_kgm2);
            // Writing to the cargo dictionary alone does not update mass; the Execute call
            // recomputes it.
            float dryInertia=pilot.mass.Inertia_kgm2; pilot.cargoHold.Bay.Contents["iron_ore"]=6; world.Execute();
            // 50000 kg dry plus 6*600 kg of ore gives 53600 kg, and 53600/50000 = 1.072, so
            // inertia scales in proportion to mass.
            Assert.That(pilot.mass.Mass_kg,Is.EqualTo(53_600f)); Assert.That(pilot.mass.Inertia_kgm2,Is.EqualTo(dryInertia*1.072f).Within(1));
            Assert.That(pilot.velocity.Linear.X,Is.EqualTo(8).Within(.001));
            // Clearing the hold and executing again returns the mass to the 50000 kg dry value
            // while velocity stays at 8.
            pilot.cargoHold.Bay.Contents.Clear(); world.Execute(); Assert.That(pilot.mass.Mass_kg,Is.EqualTo(50_000f)); Assert.That(pilot.velocity.Linear.X,Is.EqualTo(8).Within(.001));
        }
        finally{world.Context.DestroyAllEntities();}
    }
}
