/*
 * Checks the closed schema reader and typed validator for tick inputs. Every fixture vector must
 * read successfully. One-field mutations of a raw T01 input must be refused with no value and an
 * error carrying the expected path and code. The typed validator's result must not share state
 * with the input it was given.
 */
using NUnit.Framework;
using System.Collections.Generic;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;
using static GovernorFixtureV03;

public class GovernorClosedSchemaTests
{
    [Category("LeftOut")]
    [Test] public void EveryFrozenVectorHasAValidClosedInput()
    {
        // Formats ids T01 through T39 with two digits, and passes the id as the assertion message
        // so a failure names its vector.
        for (var n=1;n<=39;n++) Assert.That(GovernorSchemaV03.ReadTickInput(InputRaw("T"+n.ToString("00"))).ok,Is.True,"T"+n);
    }
    [Category("LeftOut")]
    [TestCase("missing","profile.id","MISSING_FIELD")] [TestCase("unknown","profile.extra","UNKNOWN_FIELD")]
    [TestCase("version","profile.version","UNKNOWN_VERSION")] [TestCase("unit","profile.ship.heatCapacityJPerK.unit","INVALID_UNIT")]
    [TestCase("derived","profile.ship.heatCapacityJPerK.derivation","MISSING_FIELD")] [TestCase("nan","profile.ship.heatCapacityJPerK.value","INVALID_NUMBER")]
    [TestCase("infinity","profile.ship.heatCapacityJPerK.value","INVALID_NUMBER")] [TestCase("tick","state.tickIndex","INVALID_NUMBER")]
    [TestCase("null","profile.ship","INVALID_TYPE")] [TestCase("array","profile.ship","INVALID_TYPE")] [TestCase("revision","state.profileId","STATE_ID_MISMATCH")]
    public void InvalidRawIsRefusedWithoutPartialValue(string mutation,string path,string code)
    {
        // Each mutation below edits one of these nested handles. The expected path in the test
        // case names where in the raw tree the refusal should point.
        var raw=InputRaw("T01");var profile=Obj(raw["profile"]);var state=Obj(raw["state"]);var heat=Obj(Obj(profile["ship"])["heatCapacityJPerK"]);
        switch(mutation){case "missing":profile.Remove("id");break;case "unknown":profile["extra"]=true;break;case "version":profile["version"]="future";break;
            // 9007199254740992 is 2^53, past which doubles no longer hold every integer exactly,
            // so this tick index is expected as INVALID_NUMBER. Setting kind to "derived" without
            // adding a derivation is expected to report MISSING_FIELD at the derivation path.
            case "unit":heat["unit"]="W";break;case "derived":heat["kind"]="derived";break;case "nan":heat["value"]=double.NaN;break;case "infinity":heat["value"]=double.PositiveInfinity;break;case "tick":state["tickIndex"]=9007199254740992d;break;case "null":profile["ship"]=null;break;case "array":profile["ship"]=new object[0];break;case "revision":state["profileRevision"]="other";break;}
        // Has.Some lets the reader report further errors; only one of them has to match both path
        // and code.
        var r=GovernorSchemaV03.ReadTickInput(raw);Assert.That(r.ok,Is.False);Assert.That(r.value,Is.Null);Assert.That(r.errors,Has.Some.Matches<GovernorRefusalV03>(x=>x.path==path&&x.code==code));
    }
    [Category("LeftOut")]
    [Test] public void TypedValidationDefensivelyCopiesAllState()
    {
        // Zeroing the validated copy's energy must leave the input's energy positive, so the
        // result cannot share its state object with the input; this relies on T01 starting with
        // positive energy.
        var input=Input("T01");var r=GovernorSchemaV03.ValidateTickInput(input);Assert.That(r.ok,Is.True);r.value!.state.shipEnergyJ=0;Assert.That(input.state.shipEnergyJ,Is.GreaterThan(0));
    }
}
