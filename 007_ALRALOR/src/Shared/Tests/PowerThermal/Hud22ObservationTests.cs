/*
 * Tests the HUD diagnostic codec and the transition log, which compares a previous and a current
 * ship readout and turns the difference into HUD events. The codec tests check percentage codes
 * and the bit packing of limit causes. The log tests call Commit with a tick, the previous and
 * current readouts, the applied values, a slot map and a request flag, then read the results
 * through Count and Drain. Across these tests, an unchanged first observation only sets a baseline
 * and a limited output change is reported once. A return or a new episode is reported only after
 * the state has held steady for a dwell.
 */
using System;
using NUnit.Framework;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class Hud22ObservationTests
{
    /// <summary>
    /// Codes 0 to 100 are whole percent, so 0.26 and 0.264 both give 26. A tiny nonzero ratio such
    /// as 0.002 gets 101 rather than collapsing to 0, and NaN gets 127.
    /// </summary>
    [TestCase(0.000,0),TestCase(0.002,101),TestCase(0.260,26),TestCase(0.264,26),TestCase(1.000,100),TestCase(double.NaN,127)]
    public void PercentageCodesPreserveZeroSmallAndUnknown(double ratio,int code)
    {
        Assert.That(F2HudCodec.Percent(ratio),Is.EqualTo((byte)code));
    }

    [Test]
    public void DiagnosticPackingPreservesAllIndependentReasonsAndFlags()
    {
        // The round trip sets all 16 cause bits (ushort.MaxValue) and both flags, and the two
        // ratios must come back exactly at this precision.
        var decoded=F2HudCodec.Unpack(F2HudCodec.Pack(new F2ModuleObservation
        {OutputRatio=.26,ThermalRatio=.5,Causes=ushort.MaxValue,HasRequest=true,CriticalIntegrity=true}));
        Assert.That((decoded.OutputRatio,decoded.ThermalRatio,decoded.Causes,decoded.HasRequest,decoded.CriticalIntegrity),
            Is.EqualTo((.26,.5,ushort.MaxValue,true,true)));
        Assert.Throws<ArgumentException>(()=>F2HudCodec.Cause("future-cause"));
        // Unpack rejects 102, so not every unsigned value is a valid packed observation.
        Assert.Throws<ArgumentException>(()=>F2HudCodec.Unpack(102u));
        Assert.That(F2LimitReasonCodes.Table.Length,Is.EqualTo(18));
        // Table entries 0 and 1 carry no bit. Entries 2 through 17 map to bits 0 through 15, so
        // Table[2] gives 1 and Table[17] gives 32768.
        for(int i=2;i<18;i++)Assert.That(F2HudCodec.Cause(F2LimitReasonCodes.Table[i]),Is.EqualTo(1<<(i-2)));
    }

    [Test]
    public void OutputUsesRawFivePointBandsBaselineAndReturnDwell()
    {
        var log=new F2TransitionLog();var map=new int?[]{0,null,null,null};
        var full=Shot(1);var half=Shot(.26);var recovered=Shot(.40);
        // The first commit with unchanged full output sets the baseline and queues nothing.
        log.Commit(0,full,full,new[]{1d,1,1,1},map,true);Assert.That(log.Count,Is.Zero);
        log.Commit(1,full,half,new[]{1d,1,1,1},map,true);
        var events=log.Drain();Assert.That(events.Length,Is.EqualTo(1));Assert.That(events[0].Value,Is.EqualTo(.26f));
        // The rise to 0.40 at tick 2 is held back. Nothing is queued through tick 16, and the
        // record appears only at tick 17, fifteen ticks after the change.
        log.Commit(2,half,recovered,new[]{1d,1,1,1},map,true);
        log.Commit(16,recovered,recovered,new[]{1d,1,1,1},map,true);Assert.That(log.Count,Is.Zero);
        log.Commit(17,recovered,recovered,new[]{1d,1,1,1},map,true);
        Assert.That(log.Drain().Length,Is.EqualTo(1));

        // Any ratio below 1 carries the hot-derating cause, so every non-full shot in this test is
        // a limited state.
        static F2ShipReadout Shot(double ratio)=>new()
        {
            Modules=new[]{new F2ModuleMiniPanelState{ModuleId="march",BarPercent=100}},
            Diagnostics=new[]{new F2ModuleObservation{HasRequest=true,OutputRatio=ratio,Causes=ratio<1?F2HudCodec.Cause("hot-derating"):(ushort)0}}
        };
    }

    [TestCase(false)]
    [TestCase(true)]
    public void NormalThrustAndReleaseNeverAnnounceOutput(bool releaseAfterLimit)
    {
        var log=new F2TransitionLog();var map=new int?[]{0,null,null,null};
        double[] applied={1,1,1,1};
        var normal=Shot(double.NaN,false);
        var full=Shot(1,true);
        var half=Shot(.26,true);
        // The half and recovered shots differ only in the hot-derating cause. At tick 1 the 0.26
        // output without a cause produced no event.
        var recovered=Shot(.26,true,true);
        // The request flag passed to Commit comes from the current shot, so a normal shot (NaN
        // output, no request) also passes false.
        void Tick(ulong t,F2ShipReadout p,F2ShipReadout c)=>log.Commit(t,p,c,applied,map,c.Diagnostics[0].HasRequest);

        Tick(0,normal,normal);                  // normal thrust before launch
        Tick(1,normal,half);                    // request exists, not full power
        Tick(2,half,full);                      // restores the module but is not recovery
        Tick(17,full,full);
        Tick(18,full,normal);                   // release is normal as well
        Tick(33,normal,normal);
        Assert.That(log.Drain(),Is.Empty,"начало нормальной тяги, 100% и снятие тяги не являются стадиями ограничения");

        Tick(34,normal,recovered);               // first observed limited state after normal IDLE
        var first=log.Drain();
        Assert.That(first.Length,Is.EqualTo(1),"первое ограничение после наблюдавшегося IDLE");
        Assert.That(first[0].Kind,Is.EqualTo(F2TransitionKind.OutputChanged));
        Assert.That(first[0].Value,Is.EqualTo(.26f));
        var releaseObservation=releaseAfterLimit?normal:full;
        Tick(35,recovered,releaseObservation);
        // Holding the release from tick 35 to tick 50 is what lets the limit at tick 51 count as a
        // new episode. At ticks 52 and 53, full lasts only one tick and does not re-arm.
        Tick(50,releaseObservation,releaseObservation);
        Assert.That(log.Drain(),Is.Empty,"канон не задаёт OUTPUT-сообщения о снятии ограничения");
        Tick(51,releaseObservation,recovered);     // stable new limitation after release
        Assert.That(log.Drain().Length,Is.EqualTo(1),"устойчивый возврат перевзводит эпизод");
        Tick(52,recovered,full);
        Tick(53,full,recovered);                  // short oscillation must not re-arm
        Assert.That(log.Drain(),Is.Empty,"краткое колебание не перевзводит эпизод");

        static F2ShipReadout Shot(double ratio,bool request,bool cause=false)=>new()
        {
            Modules=new[]{new F2ModuleMiniPanelState{ModuleId="march",BarPercent=100}},
            Diagnostics=new[]{new F2ModuleObservation{HasRequest=request,OutputRatio=ratio,Causes=cause?F2HudCodec.Cause("hot-derating"):(ushort)0}}
        };
    }

    [Test]
    public void FirstLimitedObservationIsBaselineNotNewEvent()
    {
        var ship=new F2ShipReadout{Modules=new[]{new F2ModuleMiniPanelState{ModuleId="march",BarPercent=100}},
            Diagnostics=new[]{new F2ModuleObservation{HasRequest=true,OutputRatio=.26,Causes=F2HudCodec.Cause("hot-derating")}}};
        var log=new F2TransitionLog();
        // The previous and current readouts are the same limited readout, so 0.26 is taken as the
        // starting state rather than as a change.
        log.Commit(0,ship,ship,new[]{1d,1,1,1},new int?[]{0,null,null,null},true);
        Assert.That(log.Drain(),Is.Empty);
    }

    [Test]
    public void CoalescedOutputKeepsSequenceAndTickOrderAroundRestart()
    {
        var log=new F2TransitionLog();var map=new int?[]{0,null,null,null};
        var full=Shot(1);var half=Shot(.30);var half2=Shot(.20);
        log.Commit(0,full,full,new[]{1d,1,1,1},map,true);
        log.Commit(1,full,half,new[]{1d,1,1,1},map,true);
        // The restart at tick 2 falls between two output changes on the same module.
        log.Restart(2,0,F2RestartIntentResult.Queued,"");
        log.Commit(3,half,half2,new[]{1d,1,1,1},map,true);
        var events=log.Drain();
        // Only two records remain: the restart at tick 2 with sequence 1, and one output record at
        // tick 3 carrying 0.20. The tick-1 change to 0.30 was merged into that later record, and
        // sequences start at 1 and follow tick order.
        Assert.That(events.Length,Is.EqualTo(2));
        Assert.That((events[0].Sequence,events[1].Sequence),Is.EqualTo((1UL,2UL)));
        Assert.That((events[0].Tick,events[1].Tick),Is.EqualTo((2U,3U)));
        Assert.That(events[1].Value,Is.EqualTo(.20f));

        static F2ShipReadout Shot(double ratio)=>new()
        {
            Modules=new[]{new F2ModuleMiniPanelState{ModuleId="m",BarPercent=100}},
            Diagnostics=new[]{new F2ModuleObservation{HasRequest=true,OutputRatio=ratio,Causes=ratio<1?F2HudCodec.Cause("hot-derating"):(ushort)0}}
        };
    }

    [Test]
    public void SixteenModuleEventBurstIsMeasuredSeparatelyAndDoesNotRepeat()
    {
        var log=new F2TransitionLog();
        // Sixteen modules share four map entries and four applied values.
        var map=new int?[]{0,1,2,3};double[] applied={1,1,1,1};
        F2ShipReadout Make(double ratio,bool near,bool stopped)=>new()
        {
            LimitReasons=Enumerable.Repeat(stopped?"critical-hot-stop":ratio<1?"hot-derating":"",4).ToArray(),
            Modules=Enumerable.Range(0,16).Select(i=>new F2ModuleMiniPanelState
            {ModuleId="m"+i,BarPercent=stopped?0:100,Bar=stopped?F2PanelColor.Red:F2PanelColor.Green,Square=stopped?F2PanelColor.Red:F2PanelColor.Green,Cause=stopped?F2DurabilityCause.Overheat:F2DurabilityCause.None}).ToArray(),
            Diagnostics=Enumerable.Range(0,16).Select(i=>new F2ModuleObservation{HasRequest=true,OutputRatio=ratio,Causes=ratio<1?F2HudCodec.Cause("hot-derating"):(ushort)0,NearHeatK=near?5d:null}).ToArray()
        };
        // The readouts step one tick apart from normal, to near heat (NearHeatK 5), to limited at
        // 0.26, to stopped with red overheat panels.
        var normal=Make(1,false,false);var active=Make(1,true,false);var limited=Make(.26,false,false);var stopped=Make(0,false,true);
        log.Commit(0,normal,normal,applied,map,true);
        log.Commit(1,normal,active,applied,map,true);
        log.Commit(2,active,limited,applied,map,true);    // sixteen simultaneous IDLE transitions
        log.Commit(3,limited,stopped,applied,map,true);
        var records=log.Drain();
        // Each module yields exactly one record of each kind. The later drop from 0.26 to 0 at
        // stopped adds no second output record.
        Assert.That(records.Count(x=>x.Kind==F2TransitionKind.OutputChanged),Is.EqualTo(16),"только текущая ступень на модуль");
        Assert.That(records.Count(x=>x.Kind==F2TransitionKind.FirstNegative),Is.EqualTo(16));
        Assert.That(records.Count(x=>x.Kind==F2TransitionKind.NearHeatLimit),Is.EqualTo(16));
        // This context uses 64-character strings and maximum integer values, so the sizes measured
        // here are worst cases.
        var worst=new ALRALOR.Shared.Proto.ControlContextProto{SessionGeneration=new string('s',64),ShipInstanceId=new string('p',64),
            Version=ulong.MaxValue,EntityId=uint.MaxValue,ClientId=uint.MaxValue,SectorId=int.MaxValue};
        // Pack returns a collection of messages. Each one is checked against 65536 bytes, and the
        // count and total size are written to the test log below.
        var packed=ALRALOR.Shared.Network.F2TransitionWire.Pack(worst,worst.ShipInstanceId,records);
        Assert.That(packed.All(x=>x.CalculateSize()<=65536),Is.True);
        Assert.That(records.All(x=>ALRALOR.Shared.Network.F2TransitionWire.Event(x).CalculateSize()+2<=62),Is.True);
        // Ninety more ticks with the same stopped readout on both sides must queue nothing,
        // because events come from transitions, not from steady levels.
        for(ulong tick=4;tick<=93;tick++)log.Commit(tick,stopped,stopped,applied,map,true);
        Assert.That(log.Count,Is.Zero,"устойчивое состояние не повторяет burst");
        TestContext.WriteLine($"HUD 2.2 event burst: {records.Length} records, {packed.Count} messages, {packed.Sum(x=>x.CalculateSize())} B; stable repeat=0 over 90 ticks");
    }
}
