/*
 * Checks that F2ShipReadoutModel turns a ship descriptor and the latest owner readout held by
 * F2FlightScheduleIngest into HUD text, fractions and low flags, and that F2TemperatureGaugeModel
 * places band edges and a marker. Each readout test builds a descriptor, passes a
 * WorldSnapshotProto with a readout to OnSnapshot, calls Update with an enabled flag, the
 * descriptor, the ingest and a display config, and then reads the model's properties. The order
 * matters: Update reaches Ready only after a snapshot has arrived. A ResetContext on the ingest
 * drops the model back to Waiting on the next Update, and the model's clock can be injected so
 * staleness is tested without waiting.
 */
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;
using P = ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class F2HudReadoutTests
{
    /// <summary>
    /// Baseline descriptor: one present channel on module 0, one resource "solarka" of 12000 kg,
    /// ship bands 100/200/400/500 K, and one module "main" whose narrower 110/220/380/480 K bands
    /// are what the gauge uses; the reason codes are copied from F2LimitReasonCodes.Table.
    /// </summary>
    public static F2ShipDescriptorProto Descriptor()
    {
        var d = new F2ShipDescriptorProto { HudSchemaVersion = 1, ChargeCapacityJ = 9e9f, ShipBands = Bands(100, 200, 400, 500) };
        d.ReasonCodes.AddRange(P.F2LimitReasonCodes.Table);
        d.Channels.Add(new F2DescriptorChannelProto { Present = true, ModuleIndex = 0 });
        d.Resources.Add(new F2DescriptorResourceProto { Id = "solarka", CapacityKg = 12000f });
        d.Modules.Add(new F2DescriptorModuleProto { Id = "main", Bands = Bands(110, 220, 380, 480) });
        return d;
    }

    private static F2DescriptorBandsProto Bands(float a, float b, float c, float d)
        => new F2DescriptorBandsProto { CriticalLowK = a, WorkLowK = b, WorkHighK = c, CriticalHighK = d };

    /// <summary>
    /// Minimal readout with zero-filled fixed-size byte payloads, a temperature of 300 K, and
    /// exactly one fuel entry, which lines up with the single resource in Descriptor.
    /// </summary>
    private static F2ShipReadoutProto Readout(float fuel = 1f, float charge = 1f)
        => new F2ShipReadoutProto
        {
            HudSchemaVersion = 1,
            ModuleDiagnostics = Google.Protobuf.ByteString.CopyFrom(new byte[3]),
            LimitReasons = Google.Protobuf.ByteString.CopyFrom(new byte[4]),
            ChargeJ = charge,
            TemperatureK = 300f,
            Modules = Google.Protobuf.ByteString.CopyFrom(new byte[8]),
            FuelKg = { fuel },
        };

    /// <summary>
    /// Each state is packed with F2HudCodec.Electric together with a supply fraction: 0.6 shows as
    /// "60%" only for PowerLimited, Unknown with NaN shows "NO DATA", and Supplied gives an empty
    /// power text.
    /// </summary>
    [TestCase(P.F2ElectricState.GeneratorOnly, 1.0, "GENERATOR ONLY")]
    [TestCase(P.F2ElectricState.PowerLimited, 0.6, "POWER LIMITED 60%")]
    [TestCase(P.F2ElectricState.NoPower, 0.0, "NO POWER")]
    [TestCase(P.F2ElectricState.Idle, 1.0, "IDLE")]
    [TestCase(P.F2ElectricState.Unknown, double.NaN, "NO DATA")]
    [TestCase(P.F2ElectricState.Supplied, 1.0, "")]
    public void EmptyBatteryDoesNotInventElectricalFailure(P.F2ElectricState state, double supply, string expected)
    {
        var now = 0.0;
        var model = new F2ShipReadoutModel(() => now);
        var ingest = new F2FlightScheduleIngest();
        var descriptor = Descriptor();
        // Fuel of 12000 kg equals the tank capacity, so FuelFraction is 1, while a charge of 0 J
        // gives "0.0 kWh" and an energy fraction of zero.
        var readout = Readout(12000f, 0f);
        readout.ElectricSupply = P.F2HudCodec.Electric(state, supply);
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 10, OwnerF2Readout = readout });
        var config = new F2HudDisplayConfig();
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));
        Assert.That(model.EnergyText, Is.EqualTo("0.0 kWh"));
        Assert.That(model.EnergyFraction, Is.Zero);
        Assert.That(model.EnergyLow, Is.True);
        Assert.That(model.PowerText, Is.EqualTo(expected));
        Assert.That(model.FuelFraction, Is.EqualTo(1));
        Assert.That(model.FuelLow, Is.False, "дефицит электричества не создаёт недостаток химического топлива");

        // The readout arrived at time 0, so setting the clock to exactly TelemetryStaleSeconds
        // already counts as stale: the limit is inclusive.
        now = config.TelemetryStaleSeconds;
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Stale));
        Assert.That(model.PowerText, Is.EqualTo(expected), "устаревшее значение сохраняется с отдельным состоянием stale");
        // A blank binding clears the held readout, so the next Update leaves Stale for Waiting and
        // shows no power text.
        ingest.ResetContext(new F2ContextBindingProto());
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Waiting));
        Assert.That(model.PowerText, Is.Empty, "чужой контекст не наследует режим питания");
    }

    /// <summary>
    /// The resource id chooses the label: "diesel" shows as SOLARKA, "hydrogen" as HYDROGEN, and an
    /// unknown id appears unchanged.
    /// </summary>
    [TestCase("hydrogen", "FUEL · HYDROGEN")]
    [TestCase("diesel", "FUEL · SOLARKA")]
    [TestCase("unmapped-fuel", "FUEL · unmapped-fuel")]
    public void ResourceIdentityAndReserveComeFromAppliedDescriptor(string id, string expectedLabel)
    {
        var descriptor = Descriptor();
        descriptor.Resources[0].Id = id;
        // 1600 kg of 2000 kg gives "1.6 t" and a fraction of 0.8; a charge of 9e9 J equals
        // ChargeCapacityJ, so the energy fraction is 1.
        descriptor.Resources[0].CapacityKg = 2000f;
        var ingest = new F2FlightScheduleIngest();
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 10, OwnerF2Readout = Readout(1600f, 9e9f) });
        var model = new F2ShipReadoutModel();
        model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        Assert.That(model.FuelLabel, Is.EqualTo(expectedLabel));
        Assert.That(model.FuelText, Is.EqualTo("1.6 t"));
        Assert.That(model.FuelFraction, Is.EqualTo(.8).Within(1e-7));
        Assert.That(model.FuelLow, Is.False);
        Assert.That(model.EnergyFraction, Is.EqualTo(1));
        Assert.That(model.EnergyLow, Is.False);
    }

    [Test]
    public void TypedReservesNeverMergeDifferentIdsAndNeverGuessPrimaryTank()
    {
        var descriptor = Descriptor();
        // Reserves are grouped by id: diesel adds up to 100+300=400 kg of 1000+3000=4000 kg, and
        // hydrogen stays at 1600 kg. With two different ids there is no headline FuelText, and the
        // hydrogen capacity of 2.0 t is never shown.
        descriptor.Resources.Clear();
        descriptor.Resources.Add(new F2DescriptorResourceProto { Id = "diesel", CapacityKg = 1000f });
        descriptor.Resources.Add(new F2DescriptorResourceProto { Id = "hydrogen", CapacityKg = 2000f });
        descriptor.Resources.Add(new F2DescriptorResourceProto { Id = "diesel", CapacityKg = 3000f });
        var readout = Readout(1f, 1f);
        readout.FuelKg.Clear();
        readout.FuelKg.Add(new[] { 100f, 1600f, 300f });
        var ingest = new F2FlightScheduleIngest();
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 10, OwnerF2Readout = readout });
        var model = new F2ShipReadoutModel();
        model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        Assert.That(model.FuelReserves.Length, Is.EqualTo(2));
        Assert.That((model.FuelReserves[0].Id, model.FuelReserves[0].MassKg, model.FuelReserves[0].CapacityKg), Is.EqualTo(("diesel", 400d, 4000d)));
        Assert.That((model.FuelReserves[1].Id, model.FuelReserves[1].MassKg), Is.EqualTo(("hydrogen", 1600d)));
        Assert.That(model.FuelText, Is.EqualTo("—"));
        Assert.That(model.FuelLow, Is.False);
        Assert.That(model.FuelDetails, Does.Contain("SOLARKA · 0.4 t").And.Contain("HYDROGEN · 1.6 t").And.Contain("BURN — kg/s · ENDURANCE —"));
        Assert.That(model.FuelDetails, Does.Not.Contain("2.0 t"));
    }

    [TestCase(false, false, "FUEL")]
    [TestCase(true, false, "ELECTRIC")]
    [TestCase(true, true, "FUEL · SOLARKA")]
    public void MissingOrZeroCapacityTankDoesNotInventEmpty(bool electric, bool zeroCapacity, string expected)
    {
        var descriptor = Descriptor();
        // With no resources and KgPerJ set to 0, the label depends only on ElectricJPerJ: ELECTRIC
        // or FUEL. A tank of zero capacity gives its resource label but no fraction, so the text
        // is "—" and nothing reports EMPTY.
        descriptor.Resources.Clear();
        descriptor.Channels[0].KgPerJ = 0f;
        descriptor.Channels[0].ElectricJPerJ = electric ? 1 : 0;
        var readout = Readout(1f, 1f);
        readout.FuelKg.Clear();
        if (zeroCapacity)
        {
            descriptor.Resources.Add(new F2DescriptorResourceProto { Id = "diesel", CapacityKg = 0f });
            readout.FuelKg.Add(0f);
        }

        var ingest = new F2FlightScheduleIngest();
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 10, OwnerF2Readout = readout });
        var model = new F2ShipReadoutModel();
        model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));
        Assert.That(model.FuelLabel, Is.EqualTo(expected));
        Assert.That(model.FuelText, Is.EqualTo("—"));
        Assert.That(model.FuelLow, Is.False);
        Assert.That(model.FuelDetails, Does.Contain("BURN — kg/s · ENDURANCE —").And.Not.Contain("EMPTY"));
    }

    [Test]
    public void ThreeStatesTinyPositiveAndRevision()
    {
        var model = new F2ShipReadoutModel();
        var ingest = new F2FlightScheduleIngest();
        var config = new F2HudDisplayConfig();
        var descriptor = Descriptor();

        // Passing false gives Legacy whatever else is passed; passing true with no descriptor and
        // no readout gives Waiting.
        model.Update(false, null, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Legacy));
        model.Update(true, null, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Waiting));
        Assert.That(model.FuelText, Is.EqualTo("—"));

        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 10, OwnerF2Readout = Readout(1f, 1f) });
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));
        // Amounts of 1 kg and 1 J are below display resolution, so they show as "<0.1" rather than
        // zero, and both count as low.
        Assert.That((model.FuelText, model.EnergyText, model.FuelLabel), Is.EqualTo(("<0.1 t", "<0.1 kWh", "FUEL · SOLARKA")));
        Assert.That(model.FuelLow && model.EnergyLow, Is.True);
        var revision = model.Revision;
        // When nothing has changed, Update returns false and Revision stays the same across
        // repeated calls.
        for (var i = 0; i < 100; i++) Assert.That(model.Update(true, descriptor, ingest, config), Is.False);
        Assert.That(model.Revision, Is.EqualTo(revision));

        // 1200 kg is 10% of 12000 kg and 9e8 J is 10% of 9e9 J; at that level both still count as
        // low.
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 15, OwnerF2Readout = Readout(1200f, 900_000_000f) });
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.FuelLow && model.EnergyLow, Is.True);

        ingest.ResetContext(new F2ContextBindingProto());
        model.Update(true, descriptor, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Waiting));
        // After the reset the temperature label falls back to "— K".
        Assert.That(model.Temperature.Label, Is.EqualTo("— K"));

        model.Update(false, null, ingest, config);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Legacy));
    }

    [Test]
    public void TemperatureBandsMarkerUnknownAndDisjoint()
    {
        var descriptor = Descriptor();
        // The marker is (300−110)/(480−110) = 190/370 and is clamped to 1 at 900 K and to 0 at 10
        // K. A null descriptor gives the UNKNOWN warning, and a null temperature clears
        // HasTemperature.
        var baseline = F2TemperatureGaugeModel.Build(descriptor, 300);
        Assert.That((baseline.CriticalLow, baseline.WorkLow, baseline.WorkHigh, baseline.CriticalHigh), Is.EqualTo((110d, 220d, 380d, 480d)));
        Assert.That(baseline.Marker, Is.EqualTo(190d / 370d).Within(1e-9));
        Assert.That(F2TemperatureGaugeModel.Build(descriptor, 900).Marker, Is.EqualTo(1));
        Assert.That(F2TemperatureGaugeModel.Build(descriptor, 10).Marker, Is.Zero);
        Assert.That(F2TemperatureGaugeModel.Build(null!, 300).Warning, Is.EqualTo("UNKNOWN"));
        Assert.That(F2TemperatureGaugeModel.Build(descriptor, null).HasTemperature, Is.False);

        // The work range of "cold", 120–180 K, does not overlap that of "main", 220–380 K, so
        // there is no common range. Naming only "main" in the third argument brings the common
        // range back.
        descriptor.Modules.Add(new F2DescriptorModuleProto { Id = "cold", Bands = Bands(100, 120, 180, 500) });
        baseline = F2TemperatureGaugeModel.Build(descriptor, 300);
        Assert.That(baseline.CommonWorkRange, Is.False);
        Assert.That(baseline.Warning, Does.Contain("main").And.Contain("cold").And.Contain("NO COMMON"));
        Assert.That(F2TemperatureGaugeModel.Build(descriptor, 300, new[] { "main" }).CommonWorkRange, Is.True);
    }
}
