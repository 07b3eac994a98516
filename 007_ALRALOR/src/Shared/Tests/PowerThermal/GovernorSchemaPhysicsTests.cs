/*
 * Checks that the raw tick reader refuses structural and physical faults in a T05 input. These
 * include duplicate and dangling ids, a bad temperature map or thermal band, a heat capacity too
 * small for a tick, bad provenance, unknown modes, non-finite numbers, and wrongly typed nodes. A
 * typed input rejected by validation must stay untouched, and the kernel must refuse it without
 * changing ship energy.
 */
using NUnit.Framework;
using System.Linq;
using System.Text.Json;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;
using static GovernorFixtureV03;

public class GovernorSchemaPhysicsTests
{
    [Category("LeftOut")]
    [TestCase("duplicate","DUPLICATE_ID")] [TestCase("dangling","DANGLING_REFERENCE")] [TestCase("map","INVALID_TEMPERATURE_MAP")]
    [TestCase("bands","INVALID_THERMAL_BANDS")] [TestCase("tick-gate","INADMISSIBLE_TICK")] [TestCase("provenance","INVALID_PROVENANCE")]
    [TestCase("range","INVALID_PROVENANCE")] [TestCase("unknown-mode","INVALID_TYPE")] [TestCase("negative-infinity","INVALID_NUMBER")]
    [TestCase("nested-scalar","INVALID_TYPE")] [TestCase("null-array-entry","INVALID_TYPE")]
    public void CrossReferencesAndNumericalEnvelopesAreRefused(string mutation,string code)
    {
        // Handles to the ship, the first module and the first bank are taken once so each mutation
        // can reach its field directly.
        var raw=InputRaw("T05");var profile=Obj(raw["profile"]);var ship=Obj(profile["ship"]);var modules=Arr(profile["modules"]);var module=Obj(modules[0]);var bank=Obj(Arr(profile["banks"])[0]);
        switch(mutation){case "duplicate":profile["modules"]=new object[]{modules[0],modules[0]};break;case "dangling":module["resourceId"]="missing";break;
            case "map":Obj(Obj(Arr(bank["temperatureByEnergy"])[0])["energyJ"])["value"]=1d;break;
            case "bands":Obj(Obj(ship["temperatures"])["criticalLowK"])["value"]=900d;break;
            // double.Epsilon, the smallest positive double, as heat capacity is expected as
            // INADMISSIBLE_TICK rather than an invalid number.
            case "tick-gate":Obj(ship["heatCapacityJPerK"])["value"]=double.Epsilon;break;
            case "provenance":Obj(ship["heatCapacityJPerK"])["kind"]="assumed";break;
            case "range":Obj(ship["heatCapacityJPerK"])["candidateRange"]=new object[]{1d,2d};break;
            // This mode is written at the top level of the raw input, and an unknown mode name is
            // expected as INVALID_TYPE.
            case "unknown-mode":raw["requestedMode"]="Warp";break;
            case "negative-infinity":Obj(ship["heatCapacityJPerK"])["value"]=double.NegativeInfinity;break;
            case "nested-scalar":profile["ship"]=1d;break;
            case "null-array-entry":profile["modules"]=new object?[]{null};break;
        }
        // Only the code is checked, not the path. The assertion message lists every reported path
        // and code so a mismatch can be diagnosed.
        var r=GovernorSchemaV03.ReadTickInput(raw);Assert.That(r.ok,Is.False);Assert.That(r.value,Is.Null);Assert.That(r.errors.Any(x=>x.code==code),Is.True,mutation+":"+string.Join(",",r.errors.Select(x=>x.path+"="+x.code)));
    }

    [Category("LeftOut")]
    [Test] public void RefusedTypedTickLeavesEveryInputFieldIntact()
    {
        // A NaN request must fail typed validation and still be NaN afterwards, so validation does
        // not rewrite the caller's fields.
        var input=Input("T05");input.requests[0].requestedW=double.NaN;Assert.That(GovernorSchemaV03.ValidateTickInput(input).ok,Is.False);
        Assert.That(double.IsNaN(input.requests[0].requestedW),Is.True);var state=input.state.shipEnergyJ;
        // Step must throw GovernorTickRefusalException for the same input and leave ship energy
        // equal to the value read before the call.
        Assert.Throws<GovernorTickRefusalException>(()=>GovernorKernelV03.Step(input));Assert.That(input.state.shipEnergyJ,Is.EqualTo(state));
    }
}
