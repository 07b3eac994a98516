/*
 * Checks that when damage fails a module, the flight run, the snapshot wire format, the client
 * ingest, the HUD model and the panel binding all show the failure cause and zero output on the
 * same tick. A local Publish helper advances the run one tick under a fixed pilot input. It then
 * serializes and reparses a WorldSnapshotProto and feeds the client, the HUD and the binding in
 * that order. The test publishes once to confirm a green, fully available module, then queues
 * damage and publishes the failure tick, asserting cause and stop together. A final publish shows
 * no leftover work and no late cause event. Catalogs loaded at the start are reset in the finally
 * block.
 */
using System;
using System.Linq;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    [NonParallelizable]
    public sealed class F2ImmediatePresentationTests
    {
        /// <summary>
        /// Channel 0 drives the forward module with positive pilot input. Channel 1 drives the
        /// reverse module with negative input and also checks brake availability.
        /// </summary>
        [TestCase(0)]
        [TestCase(1)]
        public void DamageCauseAndStoppedOutputArriveInSameSnapshot(int channel)
        {
            ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            FixedShipPresetLoader.LoadFromFile(System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
            F2QualificationRun run = null;
            try
            {
                var profiles = F2ShipProfileLoader.LoadFromDirectory(
                    ALRALOR.Shared.Tests.PowerThermal.F2Thermal034PortTests.DirectoryPath,
                    null,
                    false);
                var package = ALRALOR.Shared.Tests.PowerThermal.F2ShipProfilePackageTests.Entries()
                    .Single(entry => entry.Item3 == "diesel_pony");
                run = F2QualificationRun.Start(
                    profiles,
                    package,
                    300.0,
                    null,
                    "Normal",
                    false);
                var profile = run.Store.Profile(run.Key);
                // The same-tick assertions below rely on this profile having no response delay and
                // no ring, so these preconditions fail fast if the package changes.
                Assert.That(profile.ResponseDelayTicks, Is.Zero);
                Assert.That(run.Store.RingForTests(run.Key), Is.Null);
                string module = channel == 0 ? profile.Forward.ModuleId : profile.Reverse.ModuleId;
                var client = new F2FlightScheduleIngest();
                var descriptor = F2ShipDescriptorWire.Build(profile);
                var hud = new F2ShipReadoutModel(null);
                var binding = new F2ModulePanelBinding();
                ulong Publish()
                {
                    // The next tick is the run's current tick index plus one, taken through uint
                    // before widening to ulong.
                    ulong tick = (uint)run.State.tickIndex + 1U;
                    // Setting TransitionWorldTick before run.Tick lets transitions raised during
                    // this step carry the tick that the snapshot reports. The event checks compare
                    // against that tick.
                    run.Store.TransitionWorldTick = tick;
                    run.Tick(e => e.SetLastPilotInput(channel == 0 ? 1 : -1, 0.0f, 0.0f, 0.0f));
                    var snapshot = new WorldSnapshotProto
                    {
                        Tick = tick,
                        OwnerF2Readout = F2FlightWire.Readout(run.Store.Readout(run.Key, 0, tick)),
                        OwnerF2Flight = F2FlightWire.Schedule(run.Store.FlightSchedule(run.Key, tick))
                    };
                    // Round-tripping through bytes means the client only sees what survives
                    // protobuf serialization, not the in-memory objects.
                    client.OnSnapshot(WorldSnapshotProto.Parser.ParseFrom(snapshot.ToByteArray()));
                    hud.Update(true, descriptor, client, new F2HudDisplayConfig());
                    binding.Update(hud);
                    return tick;
                }
                Publish();
                // The module's position in the HUD readout is reused as the panel index, the
                // detail index and the transition ModuleIndex.
                int index = Array.FindIndex(hud.Readout.Modules, m => m.ModuleId == module);
                Assert.That(binding.Panel(index).Square, Is.EqualTo(F2PanelColor.Green));
                Assert.That(client.Schedule.AvailabilityAt(client.LastSnapshotTick, channel), Is.EqualTo(1.0f));
                // Draining here discards the healthy tick's transitions, so the next drain holds
                // only events from the failure tick.
                run.Store.DrainTransitions(run.Key);
                var wear = run.Store.DurabilityState(run.Key).Module(module);
                // The queued value is current wear R plus half the module's emergency depth
                // fraction. For example, R 0.2 and a fraction of 0.4 give 0.4.
                run.Store.QueueDamage(
                    run.Key,
                    module,
                    wear.R + profile.Durability.Module(module).EmergencyDepthFraction / 2.0);
                ulong failureTick = Publish();
                // Drained right after the failure tick, so every matching event must be stamped
                // with failureTick.
                var events = run.Store.DrainTransitions(run.Key);
                TestContext.WriteLine($"D=0 channel={channel}, tick={failureTick}, reason={hud.LimitReason(channel)}, square={binding.Panel(index).Square}, detail={binding.Detail(index, client)}");
                Assert.Multiple(() =>
                {
                    Assert.That(hud.LimitReason(channel), Is.EqualTo("durability-failure"));
                    Assert.That(binding.Panel(index).Square, Is.EqualTo(F2PanelColor.Red));
                    Assert.That(binding.Panel(index).Cause, Is.EqualTo(F2DurabilityCause.Damage));
                    Assert.That(binding.Detail(index, client), Is.EqualTo("DAMAGE · OUTPUT 0%"));
                    Assert.That(client.Schedule.AvailabilityAt(failureTick, channel), Is.Zero);
                    Assert.That(events.Any(e => e.ModuleIndex == index && e.Kind == F2TransitionKind.LimitStarted
                        && e.Reason == "durability-failure" && e.Tick == failureTick), Is.True, "причина в журнале того же такта");
                    Assert.That(events.Any(e => e.ModuleIndex == index && e.Kind == F2TransitionKind.ModuleStopped && e.Tick == failureTick), Is.True);
                    Assert.That(events.Any(e => e.ModuleIndex == index && e.Kind == F2TransitionKind.OutputChanged
                        && e.Tick == failureTick && e.Value == 0.0f), Is.True);
                    // The reverse channel acts as the brake: with zero availability, a requested
                    // 10 yields no acceleration, and the failure must not be shown as a power
                    // limit.
                    if (channel == 1)
                    {
                        Assert.That(F2BrakeAvailability.Acceleration(10.0f, client.Schedule, failureTick), Is.Zero);
                        Assert.That(F2BrakeAvailability.Text(client.Schedule, failureTick, hud.LimitReason(channel)),
                            Is.EqualTo("BRAKE UNAVAILABLE"));
                        Assert.That(hud.PowerText, Does.Not.Contain("POWER LIMITED"));
                    }
                });
                // One more tick checks that the stopped module records no energy and that the
                // cause stays without being re-raised as a new LimitStarted.
                Publish();
                Assert.That(run.Last.ActualJ.Single(m => m.id == module).energyJ, Is.Zero, "после фиксации отказа лишней работы нет");
                Assert.That(hud.LimitReason(channel), Is.EqualTo("durability-failure"));
                Assert.That(run.Store.DrainTransitions(run.Key).Any(e => e.ModuleIndex == index
                    && e.Kind == F2TransitionKind.LimitStarted), Is.False, "причина не догоняет выключение следующим тактом");
            }
            finally
            {
                // Runs even when an assertion fails. run stays null if Start threw, hence the
                // null-conditional.
                run?.World.TearDown();
                ShipCatalog.Reset();
                FixedShipPresets.Reset();
            }
        }
    }
}
