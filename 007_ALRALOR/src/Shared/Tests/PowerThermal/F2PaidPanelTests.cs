/*
 * NUnit tests for an active radiator panel grafted onto the "strizh" accepted profile, powered by
 * a pump. RawProfile and RawPackage build that variant as raw dictionary trees, taking panel
 * numbers from the first row of the Thermal034 model01 reference fixture. Input parses the profile
 * and seeds a matching state at 490 K against a 3 K environment. The tests then step
 * GovernorKernelV03 once and check three things: energy balance against fixture radiation, when
 * the panel deploys or stays held, and which profile mutations the schema rejects. Each test
 * rebuilds its inputs, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using static ALRALOR.Shared.Tests.PowerThermal.F2Thermal034PortTests;
namespace ALRALOR.Shared.Tests.PowerThermal
{
    using Math = System.Math;
    public sealed class F2PaidPanelTests
    {
        /// <summary>
        /// Unchecked cast; any node that is not a string-keyed dictionary throws
        /// InvalidCastException.
        /// </summary>
        private static Dictionary<string,object> D(object o){return (Dictionary<string,object>)o;}
        /// <summary>
        /// Round-trips the tree through canonical JSON and re-parses it, so edits to the copy leave
        /// the template inside the accepted profile untouched.
        /// </summary>
        private static object Clone(object o){return F2JsonTree.Parse(F2ShipCheckpointV1.CanonicalJson(o));}
        /// <summary>
        /// Wraps a number in the quantity shape the schema reads: value, unit, kind and sourceRef.
        /// </summary>
        private static object Si(double value,string unit){return new Dictionary<string,object>{{"value",value},{"unit",unit},{"kind","experimental"},{"sourceRef","Lab:a3822d9:items-0.3.4.json#radiator-active-S"}};}
        internal static object RawProfile()
        {
            // Starts from the accepted governor profile and reads the first fixture row's
            // activePanel block, which supplies pump power, materials and surface geometry.
            var f=D(D(Accepted("strizh"))["governorProfile"]);var path=Path.Combine(AppContext.BaseDirectory,"Tests","Fixtures","Thermal034","model01-reference.json");
            using( var model=JsonDocument.Parse(File.ReadAllText(path))){var row=model.RootElement.GetProperty("rows")[0];var panel=row.GetProperty("activePanel");
            var aux=panel.GetProperty("numerics").GetProperty("auxW").GetDouble();var heat=D(D(D(f["ship"])["heatCapacityJPerK"]));
            // Adds the panel's thermal mass, the sum of massKg times cpJKgK, to the ship heat
            // capacity; for example, 2 kg at 900 J/(kg·K) adds 1800 J/K.
            heat["value"]=(double)heat["value"]+panel.GetProperty("materials").EnumerateArray().Sum(x=>x.GetProperty("massKg").GetDouble()*x.GetProperty("cpJKgK").GetDouble());
            // The hull-systems module is the template for the new paid-panel module; Single throws
            // unless exactly one module has that id. Both capW and requestCapW equal the fixture
            // auxW.
            var module=D(Clone(((object[])f["modules"]).Select(D).Single(m=>(string)m["id"]=="hull-systems")));module["id"]="paid-panel";module["kind"]="active-radiator";module["capW"]=Si(aux,"W");module["requestCapW"]=Si(aux,"W");
            // Sets one electric joule per work joule and zero auxiliary heat, standby heat and
            // mass use. The double-heat mutation below shows that a nonzero auxHeatJPerJ is
            // rejected.
            module["minSourceTemperatureK"]=Si(320,"K");module["electricJPerJ"]=Si(1,"1");module["auxHeatJPerJ"]=Si(0,"1");module["standbyHeatW"]=Si(0,"W");module["massKgPerJ"]=Si(0,"kg/J");module["resourceId"]=null;module["compatibleBankIds"]=Array.Empty<object>();
            module["activePanelV1"]=new Dictionary<string,object>{{"version","paid-active-panel/1"},{"pumpPowerW",Si(aux,"W")}};
            f["modules"]=((object[])f["modules"]).Append(module).ToArray();
            // The second existing surface is the template; area and emissivity come from the
            // fixture's first panel surface, and the surface is closable and owned by paid-panel.
            var surface=D(Clone(((object[])f["surfaces"])[1]));surface["id"]="paid-panel-surface";surface["moduleId"]="paid-panel";surface["kind"]="active";surface["areaM2"]=Si(panel.GetProperty("surfaces")[0].GetProperty("areaM2").GetDouble(),"m2");surface["emissivity"]=Si(panel.GetProperty("surfaces")[0].GetProperty("emissivity").GetDouble(),"1");surface["closable"]=true;
            // Registers an electrical load for the panel whose maximum input equals the pump
            // power, so the kernel can charge it from the bus.
            f["surfaces"]=((object[])f["surfaces"]).Append(surface).ToArray();var e=D(f["electrical"]);e["loads"]=((object[])e["loads"]).Append(new Dictionary<string,object>{{"id","load-paid-panel"},{"moduleId","paid-panel"},{"standbyW",Si(0,"W")},{"maxInputW",Si(aux,"W")}}).ToArray();
            return f;}
        }
        internal static F2ShipProfilePackage Package(){return F2ShipProfilePackage.Parse(RawPackage(),F2ProfileUse.Qualification);}
        internal static object RawPackage()
        {
            // Wraps the modified profile in a candidate package marked NOT_QUALIFIED with its own
            // revision, which Package then parses for qualification use.
            var p=D(Accepted("strizh"));p["status"]="candidate";p["qualificationStatus"]="NOT_QUALIFIED";var prof=D(RawProfile());prof["revision"]="bench-paid-panel.1";p["governorProfile"]=prof;var path=Path.Combine(AppContext.BaseDirectory,"Tests","Fixtures","Thermal034","model01-reference.json");
            using( var model=JsonDocument.Parse(File.ReadAllText(path))){var row=model.RootElement.GetProperty("rows")[0];var panel=row.GetProperty("activePanel");
            // Here aux holds the panel's dry mass, the sum of material massKg, and heat holds the
            // summed mass times cp.
            var aux=panel.GetProperty("materials").EnumerateArray().Sum(x=>x.GetProperty("massKg").GetDouble());var heat=panel.GetProperty("materials").EnumerateArray().Sum(x=>x.GetProperty("massKg").GetDouble()*x.GetProperty("cpJKgK").GetDouble());
            var ledger=D(p["massLedger"]);ledger["instances"]=((object[])ledger["instances"]).Append(new Dictionary<string,object>{{"instanceId","bench:paid-panel"},{"dryMassKg",Si(aux,"kg")},{"heatCapacityJPerK",Si(heat,"J/K")}}).ToArray();
            // Each of the three dry-mass totals and the heat-capacity total grows by the panel's
            // share, keeping the totals consistent with the new ledger instance.
            var totals=D(ledger["totals"]);foreach(var k in new[]{"flightDryMassKg","instanceLedgerDryMassKg","equipmentDryMassKg"}){D(totals[k])["value"]=(double)D(totals[k])["value"]+aux;}D(totals["heatCapacityJPerK"])["value"]=(double)D(totals["heatCapacityJPerK"])["value"]+heat;
            // Initial energy is recomputed as the updated heat capacity times the initial
            // temperature, so the stored temperature still matches once the panel's thermal mass
            // is added.
            var state=D(p["initialState"]);D(state["shipEnergyJ"])["value"]=(double)D(D(prof["ship"])["heatCapacityJPerK"])["value"]*(double)D(state["temperatureK"])["value"];D(state["currentMassKg"])["value"]=(double)D(state["currentMassKg"])["value"]+aux;
            // Gives the panel full durability, plus a durability entry cloned from the first
            // module with its wear rate taken from the fixture.
            D(state["moduleDurabilityR"])["paid-panel"]=Si(1,"1");var durability=D(p["durability"]);var dm=D(Clone(((object[])durability["modules"])[0]));dm["moduleId"]="paid-panel";dm["wearPerEquivalentS"]=Si(row.GetProperty("activePanel").GetProperty("durability").GetProperty("wearPerWorkSecond").GetDouble(),"1/s");
            durability["modules"]=((object[])durability["modules"]).Append(dm).ToArray();
            return p;}
        }
        /// <summary>
        /// Explicit, so it runs only when selected by name. It writes the canonical package JSON
        /// with a trailing newline into the test work directory.
        /// </summary>
        [Test,Explicit("Writes the experimental active variant for standalone Mono qualification only.")]
        public void ExportPaidPanelFixture()
        {File.WriteAllText(Path.Combine(TestContext.CurrentContext.WorkDirectory,"thermal034-paid-package.json"),F2ShipCheckpointV1.CanonicalJson(RawPackage())+"\n");}
        /// <summary>
        /// When on is true the panel requests 300000 W, and when false it requests 0.
        /// </summary>
        internal static GovernorTickInputV03 Input(bool on=true)
        {
            // Fails with every schema error path and code joined, so a broken profile is diagnosed
            // here rather than inside the kernel.
            var profileRead=GovernorSchemaV03.ReadProfile(RawProfile());Assert.That(profileRead.ok,Is.True,string.Join(";",profileRead.errors.Select(e=>e.path+":"+e.code)),"read.ok","Is.True");
            // Sets ship energy to heat capacity times 490, which puts the ship at 490 K; the
            // radiation assertions below use that same temperature.
            var state=F2ShipProfilePackage.Parse(Accepted("strizh"),F2ProfileUse.Qualification).InitialState(7);state.shipEnergyJ=profileRead.value.ship.heatCapacityJPerK.value*490;
            // The base state only knows the original modules and surfaces, so rows for the panel,
            // its repair counter and its surface are appended. The surface starts undeployed.
            state.moduleStateById=state.moduleStateById.Append(new GovernorModuleStateV03{id="paid-panel",durabilityR=1,stopReasons=Array.Empty<string>()}).ToArray();
            state.cumulativeServiceInputs.repairByModule=state.cumulativeServiceInputs.repairByModule.Append(new GovernorStateCumulativeServiceInputsRepairByModuleV03{id="paid-panel"}).ToArray();
            state.surfaceDeploymentById=state.surfaceDeploymentById.Append(new GovernorStateSurfaceDeploymentByIdV03{id="paid-panel-surface",deployed=false}).ToArray();
            return new GovernorTickInputV03{profile=profileRead.value,state=state,requestedMode="Normal",environment=new GovernorEnvironmentV03{temperatureK=3},
                requests=new[]{new ModuleRequestV03{id="paid-panel",requestedW=on?300000:0}}};
        }
        [Category("LeftOut")]
        [Test]
        public void FreshPanelNeedsActualPowerAndHasOnlyOneRadiativeSink()
        {
            // Runs the kernel on two fresh inputs, giving a (panel not requested) and b (panel
            // requested at full power).
            var on=Input(true);var off=Input(false);var a=GovernorKernelV03.Step(off);var b=GovernorKernelV03.Step(on);
            var surface=on.profile.surfaces.Single(s=>s.id=="paid-panel-surface");
            using( var model=JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"Tests","Fixtures","Thermal034","model01-reference.json")))){var row=model.RootElement.GetProperty("rows")[0];
            // Converts the fixture's exchange power at 490 K to energy for one step of 1/30 s, the
            // step passed to SignedRadiation on the next line.
            var radiation=row.GetProperty("activeExchangeAt490K").GetProperty("totalW").GetDouble()/30.0;
            Assert.That(GovernorIntegratorV03.SignedRadiation(surface,490,3,1.0/30.0),Is.EqualTo(radiation).Within(1e-7),"same actual T/env/A/ε, unmodified Lab exchangeAt","GovernorIntegratorV03.SignedRadiation(surface, 490, 3, 1d / 30)","Is.EqualTo(radiation).Within(1e-7)");
            var generator=row.GetProperty("generator");
            // Collects the joules the generator delivered to the electrical node during the
            // powered step.
            var generatedJ=b.ledger.entries.Where(e=>e.ownerId=="src-generator"&&e.nodeId=="electrical").Sum(e=>e.energyJ);
            var efficiency=generator.GetProperty("efficiency").GetDouble();var pathEfficiency=generator.GetProperty("pathEfficiency").GetDouble();var exportFraction=generator.GetProperty("exportFraction").GetDouble();
            // Host heat expected from the generator. The energy entering the path
            // (generatedJ/pathEfficiency) times (1/efficiency−1) gives engine waste, of which
            // (1−exportFraction) stays aboard; path loss generatedJ·(1/pathEfficiency−1) is added.
            // For 100 J, pathEfficiency 0.5, efficiency 0.25 and exportFraction 0.5:
            // 200·3·0.5+100·1 = 400 J.
            var sourceHost=generatedJ/pathEfficiency*(1.0/efficiency-1.0)*(1.0-exportFraction)+generatedJ*(1.0/pathEfficiency-1.0);
            var loadHost=b.ledger.entries.Where(e=>e.ownerId=="src-generator"&&e.nodeId=="ship").Sum(e=>e.energyJ);
            Assert.That(loadHost,Is.EqualTo(sourceHost).Within(1e-6),"same actual generatedJ, frozen model01 engine/path/exhaust topology");
            // Energy is stored as shipEnergyJ plus shipEnergyRemainderJ, so both parts are summed
            // before comparing with the start.
            double signedPower=b.state.shipEnergyJ+b.state.shipEnergyRemainderJ - on.state.shipEnergyJ;
            // The off step's energy change minus the on step's must equal the radiation sink minus
            // the 10000 J of pump heat and the generator host heat.
            Assert.That((a.state.shipEnergyJ+a.state.shipEnergyRemainderJ - off.state.shipEnergyJ) - signedPower,Is.EqualTo(radiation-10000-loadHost).Within(1e-5),"one σAε sink minus actual pump heat");
            Assert.That(b.state.surfaceDeploymentById.Single(s=>s.id==surface.id).deployed,Is.True);
            Assert.That(a.state.surfaceDeploymentById.Single(s=>s.id==surface.id).deployed,Is.False);
            // The panel's work package must not also take ship heat as a generic cooler, otherwise
            // heat would be removed twice.
            var w=b.packages.Single(p=>p.moduleId=="paid-panel");Assert.That(w.pickupShipJ,Is.Zero,"panel cannot also remove capW as generic cooler");
            Assert.That(w.electricJ,Is.EqualTo(10000),"work.electricJ","Is.EqualTo(10000)");
            Assert.That(w.hostHeatJ,Is.EqualTo(10000),"work.hostHeatJ","Is.EqualTo(10000)");
            // The ledger must balance within an absolute floor plus a tolerance scaled by
            // throughput.
            Assert.That(Math.Abs(b.ledger.energyResidualJ),Is.LessThanOrEqualTo(1e-6+1e-10*b.ledger.energyThroughputJ));
            // With no stored charge and the first resource emptied, the panel cannot be powered,
            // so it neither deploys nor produces a package.
            var noPower=Input(true);noPower.state.electricalChargeJ=0;noPower.state.resourceMassKg[0].massKg=0;var c=GovernorKernelV03.Step(noPower);
            Assert.That(c.state.surfaceDeploymentById.Single(s=>s.id==surface.id).deployed,Is.False);
            Assert.That(c.packages.Any(p=>p.moduleId=="paid-panel"),Is.False);}
        }
        [Category("LeftOut")]
        [Test]
        public void PartialPowerScalesAreaAndPreviouslyOpenOffPanelKeepsDirectExchange()
        {
            // A half-powered deployed panel is a half-size sink for the same actual temperatures.
            var full=Input(true);full.state.electricalChargeJ=5000;full.state.resourceMassKg[0].massKg=0;
            // Both inputs get 5000 J of charge and no resource mass; full requests the panel and
            // half requests nothing.
            var half=Input(false);half.state.electricalChargeJ=5000;half.state.resourceMassKg[0].massKg=0;
            var start=GovernorKernelV03.Step(full);var partial=GovernorKernelV03.Step(half);
            var sink=GovernorIntegratorV03.SignedRadiation(full.profile.surfaces.Single(s=>s.id=="paid-panel-surface"),490,3,1.0/30.0);
            double Energy(GovernorStateV03 s){return s.shipEnergyJ+s.shipEnergyRemainderJ;}
            // The powered step, limited to 5000 J of pump energy, differs from the unpowered one
            // by half the full sink less the 5000 J of pump heat.
            Assert.That(Energy(partial.state)-Energy(start.state),Is.EqualTo(0.5*sink-5000).Within(1e-5));
            Assert.That(start.packages.Single(p=>p.moduleId=="paid-panel").electricJ,Is.EqualTo(5000));
            // held is the same object as half, so the next line edits half's state in place after
            // partial has been computed.
            var held=half;
            held.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed=true;
            // A surface already open with no request gets no package but keeps exchanging; the
            // next assertion expects the full sink difference.
            var keep=GovernorKernelV03.Step(held);Assert.That(keep.packages.Any(p=>p.moduleId=="paid-panel"),Is.False);
            Assert.That(Energy(partial.state)-Energy(keep.state),Is.EqualTo(sink).Within(1e-5));
            Assert.That(keep.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed,Is.True);
            // At 550 K the panel is thermally stopped, yet a surface that was already deployed
            // stays open.
            var hot=Input(true);hot.state.shipEnergyJ=hot.profile.ship.heatCapacityJPerK.value*550;hot.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed=true;
            var opened=GovernorKernelV03.Step(hot);Assert.That(opened.packages.Any(p=>p.moduleId=="paid-panel"),Is.False);
            Assert.That(opened.state.moduleStateById.Single(m=>m.id=="paid-panel").thermalStopped,Is.True);
            Assert.That(opened.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed,Is.True);
            // Encoding and re-reading the state must keep the held-open deployment flag.
            var reopened=GovernorSchemaV03.ReadState(GovernorSchemaV03.Encode(keep.state),full.profile);
            Assert.That(reopened.ok,Is.True);
            Assert.That(reopened.value.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed,Is.True);
        }
        [Category("LeftOut")]
        [Test]
        public void ShipColdProtectionClosesPreviouslyOpenPanelWhileOwnerRemainsAvailable()
        {
            var closedInput=Input(true);var oldInput=Input(true);
            // Both inputs sit at 225 K; only oldInput starts with the panel surface deployed.
            foreach(var i in new[]{closedInput,oldInput})i.state.shipEnergyJ=i.profile.ship.heatCapacityJPerK.value*225;
            var panel=oldInput.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface");panel.deployed=true;
            var owner=oldInput.profile.modules.Single(m=>m.id=="paid-panel");
            // The owner's own thermal factor at 225 K is 1, so any closure comes from the ship
            // cold latch and not from the module's limits.
            Assert.That(GovernorModesV03.ThermalFactor(oldInput.profile,"Normal",owner,225).factor,Is.EqualTo(1),"GovernorModesV03.ThermalFactor(previouslyOpen.profile, \"Normal\", owner, 225).factor","Is.EqualTo(1)");
            Assert.That(oldInput.state.moduleStateById.Single(m=>m.id==owner.id).thermalStopped,Is.False);
            var closed=GovernorKernelV03.Step(closedInput);var old=GovernorKernelV03.Step(oldInput);
            Assert.That(old.state.modeLatches.shipColdProtection,Is.True);Assert.That(closed.packages.Any(p=>p.moduleId==owner.id),Is.False);
            Assert.That(old.packages.Any(p=>p.moduleId==owner.id),Is.False,"холодовая политика не оплачивает насос");
            double Energy(GovernorStateV03 s){return s.shipEnergyJ+s.shipEnergyRemainderJ;}
            TestContext.WriteLine("cold available-owner extra loss J="+(Energy(closed.state)-Energy(old.state)));
            // With the cold latch set, the previously open panel loses no extra energy and its
            // state encodes identically to the closed run.
            Assert.That(Energy(old.state),Is.EqualTo(Energy(closed.state)).Within(1e-5),"общий cold latch не даёт heldOpen при доступном owner");
            Assert.That(old.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed,Is.False);
            Assert.That(F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(old.state)),Is.EqualTo(F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(closed.state))));
        }
        [Category("LeftOut")]
        [Test]
        public void PaidPanelRejectsNonpositiveBenefitAndThermalOrQuietFirstOpening()
        {
            // Each case changes only temperature, environment or mode, and none of them may open
            // the panel on its first step.
            foreach(var c in new[]{"net-negative","hot-environment","cold","thermal-stop","quiet"})
            {
                var i=Input(true);
                if(c=="net-negative"){
                    i.state.shipEnergyJ=i.profile.ship.heatCapacityJPerK.value*330;
                }
                if(c=="hot-environment"){i.environment.temperatureK=450;i.state.shipEnergyJ=i.profile.ship.heatCapacityJPerK.value*440;}
                if(c=="cold"){i.state.shipEnergyJ=i.profile.ship.heatCapacityJPerK.value*220;}
                if(c=="thermal-stop"){i.state.shipEnergyJ=i.profile.ship.heatCapacityJPerK.value*550;}
                if(c=="quiet"){i.profile.modes.allowed=new[]{"Normal","Quiet"};i.profile.ship.@class="Stealth";i.requestedMode="Quiet";}
                // The input is validated first, so the refusal must come from the kernel and not
                // from the schema.
                var valid=GovernorSchemaV03.ValidateTickInput(i);Assert.That(valid.ok,Is.True,c+": "+string.Join(";",valid.errors.Select(e=>e.path+":"+e.code)));
                var r=GovernorKernelV03.Step(i);Assert.That(r.packages.Any(p=>p.moduleId=="paid-panel"),Is.False,c);
                Assert.That(r.state.surfaceDeploymentById.Single(s=>s.id=="paid-panel-surface").deployed,Is.False,c);
            }
        }
        [Category("LeftOut")]
        [Test]
        public void PaidContractAdmissionAndLegacyEncodingStayClosed()
        {
            // Each mutation is applied alone to a freshly built profile, and every one must make
            // ReadProfile fail.
            foreach(var mut in new[]{"zero-pump","nan-pump","version","kind","owner","ti","double-heat"})
            {
                var g=D(RawProfile());var m=((object[])g["modules"]).Select(D).Single(x=>(string)x["id"]=="paid-panel");
                var s=((object[])g["surfaces"]).Select(D).Single(x=>(string)x["id"]=="paid-panel-surface");
                if(mut=="zero-pump"||mut=="nan-pump")D(D(m["activePanelV1"])["pumpPowerW"])["value"]=mut=="zero-pump"?0.0:double.NaN;
                if(mut=="version")D(m["activePanelV1"])["version"]="paid-active-panel/2";
                // Two mutations share this line: kind is changed to ordinary, or auxHeatJPerJ is
                // set to 1 to count heat twice.
                if(mut=="kind")m["kind"]="ordinary";if(mut=="double-heat")D(m["auxHeatJPerJ"])["value"]=1.0;
                if(mut=="owner")s["moduleId"]="unknown";if(mut=="ti")s["thermoinverterId"]="ti-unpaid";
                Assert.That(GovernorSchemaV03.ReadProfile(g).ok,Is.False,mut);
            }
            // Legacy ship encoding carries no activePanelV1 key.
            Assert.That(F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(F2ShipProfilePackage.Parse(Accepted("strizh"),F2ProfileUse.Qualification).Flight.Governor)),Does.Not.Contain("activePanelV1"));
            // Copy must carry activePanelV1 through; the expected pump power matches the 300000 W
            // Input requests when on.
            var profile=GovernorSchemaV03.Copy(Input().profile);
            Assert.That(profile.modules.Single(m=>m.id=="paid-panel").activePanelV1.pumpPowerW.value,Is.EqualTo(300000));
            Assert.That(GovernorSchemaV03.ValidateStateTyped(Input().state,profile).ok,Is.True);
        }
    }
}
