using NUnit.Framework;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// Дизайн-пин конфигов станций «Перекрёстка»: три станции с baseline приветствия (Welcome) 10 км,
/// фона (Communication) 5 км, порогом скорости причала 5 м/с и hysteresis 1.2;
/// строгое уменьшение Welcome > Communication > Dock.
/// Коллизионный радиус &lt; радиуса причала — tug-bounce до gameplay-зоны невозможен.
/// </summary>
[TestFixture]
public class StationConfigZonesTests
{
    /// <summary>
    /// The only station expected to suppress Welcome during the tutorial.
    /// </summary>
    private const int AuroraId = 1;

    [Test]
    public void StationConfig_Baseline_AllThreeStations_MatchSpecTable()
    {
        var world = WorldContentTestData.LoadPerekrestok();
        var stations = world.Sector.Stations;
        Assert.That(stations.Length, Is.EqualTo(3));

        foreach (var station in stations)
        {
            Assert.That(station.WelcomeZoneRadius_m, Is.EqualTo(10_000f).Within(0.01f), $"станция {station.Id}: WelcomeZoneRadius_m baseline 10000");
            Assert.That(station.CommunicationZoneRadius_m, Is.EqualTo(5_000f).Within(0.01f), $"станция {station.Id}: CommunicationZoneRadius_m baseline 5000");
            Assert.That(station.DockSpeedThreshold_mps, Is.EqualTo(5.0f).Within(0.01f), $"станция {station.Id}: DockSpeedThreshold_mps baseline 5");
            Assert.That(station.LeaveHysteresisFactor, Is.EqualTo(1.2f).Within(0.01f), $"станция {station.Id}: LeaveHysteresisFactor baseline 1.2");
        }

        // SuppressWelcomeDuringFtue живёт строго на станции 1 — Welcome в обучении должен
        // включиться только на ней, остальные станции обязаны его не глушить.
        foreach (var station in stations)
        {
            // Exactly one station, AuroraId, expects true; every other station must expect false.
            var expectedSuppress = station.Id == AuroraId;
            Assert.That(station.SuppressWelcomeDuringFtue, Is.EqualTo(expectedSuppress), $"станция {station.Id}: SuppressWelcomeDuringFtue должен быть {expectedSuppress}");
        }
    }

    [Test]
    public void StationConfig_ZoneRadii_StrictDecreasing()
    {
        foreach (var sector in WorldContentTestData.LoadPerekrestok().Sector.Stations)
        {
            Assert.That(sector.WelcomeZoneRadius_m, Is.GreaterThan(sector.CommunicationZoneRadius_m), $"станция {sector.Id}: Welcome > Communication");
            Assert.That(sector.CommunicationZoneRadius_m, Is.GreaterThan(sector.DockRadius_m), $"станция {sector.Id}: Communication > Dock");
            // Together with the two checks above, this gives the full order Welcome >
            // Communication > Dock > 0.
            Assert.That(sector.DockRadius_m, Is.GreaterThan(0f), $"станция {sector.Id}: Dock > 0");
        }
    }

    [Test]
    public void StationConfig_CollisionRadius_Less_Than_DockRadius()
    {
        var stations = WorldContentTestData.LoadPerekrestok().Sector.Stations;
        // The ship collision radius from the station-large preset must stay below every dock
        // radius, so a bounce cannot happen before a ship reaches the dock zone.
        var collisionRadius = ShipConfig.StationLargePreset(100f, 100f).Geometry.CollisionRadius_m;
        foreach (var station in stations)
        {
            Assert.That(collisionRadius, Is.LessThan(station.DockRadius_m), $"станция {station.Id}: CollisionRadius {collisionRadius} < DockRadius {station.DockRadius_m} (bounce до gameplay-зоны)");
        }
    }
}
