using System;
using System.IO;
using System.Linq;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// Gates-2: геометрия у ворот и маяк-ориентир в Северном.
///   (a) грузовик встаёт ЗА тылом ворот №1 и строго вне створа щели ворот;
///   (b) в Северном есть ориентир с непустым VisualProfile на расстоянии ~5 км
///       от входных ворот и вне створа прибытия.
/// Геометрия проверяется чистой векторной математикой (без сборки ECS-мира):
///   парадная нормаль = (cos θ, sin θ); направление створа = <c>GateGeometry.LineDirection(θ)</c>.
/// </summary>
[TestFixture]
public class Gates2LandmarkGeometryTests
{
    private static string SevernyJsonPath =>
        Path.Combine(AppContext.BaseDirectory, "configs", "sectors", "severny.json");

    [Test]
    public void PerekrestokCargo_BehindGateNorthRear_AndOutsideGap()
    {
        var cfg = WorldContentTestData.LoadPerekrestok();
        var cargo = cfg.Sector.Decorations.Single(d => d.Id == 2);
        var gate = cfg.Sector.JumpPoints.Single(j => j.JumpPointId == 1);

        // Парадная нормаль входных ворот = (cos θ, sin θ).
        float rad = gate.Rotation_deg * MathF.PI / 180f;
        // The result is a unit vector, so the dot product below is a signed distance in metres
        // along the gate's front side.
        var frontalN = new Vector2(MathF.Cos(rad), MathF.Sin(rad));
        var cargoPos = new Vector2(cargo.Position.X, cargo.Position.Y);
        var gatePos = new Vector2(gate.Position.X, gate.Position.Y);
        var delta = new Vector2(cargoPos.X - gatePos.X, cargoPos.Y - gatePos.Y);

        // (a1) Грузовик ЗА тылом ворот: dot(cargo − gate, parade_normal) < 0.
        float dot = delta.X * frontalN.X + delta.Y * frontalN.Y;
        Assert.That(dot, Is.LessThan(0f),
            "Грузовик должен стоять за тылом ворот №1 (dot(cargo−gate, парадная_нормаль) < 0).");

        // (a2) Вне створа: смещение от оси прохода (LineDirection) ≫ полущели ворот (~170 м).
        ALRALOR.Shared.Math.Vector2 gapAxis = ALRALOR.Shared.Physics.GateGeometry.LineDirection(
            gate.Rotation_deg);
        // Projecting onto the passage axis gives the sideways distance from the line ships fly
        // along through the gap, and the sign is dropped because either side counts.
        float lateralOffset = MathF.Abs(delta.X * gapAxis.X + delta.Y * gapAxis.Y);
        Assert.That(lateralOffset, Is.GreaterThan(500f),
            "Грузовик должен быть вне створа щели (смещение от оси прохода ≫ полущели ~170 м).");
    }

    [Test]
    public void SevernyBeacon_AboutFiveKmInsideEntry_WithUniqueProfile()
    {
        // This checks the file exists first, so that a missing copy of configs into the output
        // directory fails with a clear message instead of a loader exception.
        Assert.That(File.Exists(SevernyJsonPath), Is.True,
            $"severny.json не найден: {SevernyJsonPath} (проверь glob configs/** в csproj).");

        LocationConfig cfg = SectorConfigLoader.LoadFromFile(SevernyJsonPath);
        // Ворота №1 (точка прибытия): JumpPointId == 1.
        var gate = cfg.Sector.JumpPoints.Single(j => j.JumpPointId == 1);
        // Single() also fails the test if the beacon ID is duplicated or missing.
        var beacon = cfg.Sector.Decorations.Single(d => d.Id == 6);

        // (b1) Дистанция beacon → gates#1 ≈ 5 000 м (±1500 м допуск для визуального ориентира).
        var gatePos = new Vector2(gate.Position.X, gate.Position.Y);
        var beaconPos = new Vector2(beacon.Position.X, beacon.Position.Y);
        var delta = new Vector2(beaconPos.X - gatePos.X, beaconPos.Y - gatePos.Y);
        float distance = delta.Magnitude;
        // The tolerance accepts any distance from 3500 m to 6500 m.
        Assert.That(distance, Is.EqualTo(5000f).Within(1500f),
            "Ориентир должен стоять ~5 км внутрь сектора от входных ворот №1.");

        // (b2) Вне створа прибытия: смещение от оси прибытия (LineDirection) > 1000 м.
        ALRALOR.Shared.Math.Vector2 gapAxis = ALRALOR.Shared.Physics.GateGeometry.LineDirection(
            gate.Rotation_deg);
        float lateralOffset = MathF.Abs(delta.X * gapAxis.X + delta.Y * gapAxis.Y);
        Assert.That(lateralOffset, Is.GreaterThan(1000f),
            "Ориентир должен быть вне оси прибытия (смещение от оси входных ворот > 1000 м).");

        // (b3) Непустой visualProfile и уникальность относительно прочих декораций Северного.
        Assert.That(beacon.VisualProfile, Is.Not.Empty,
            "visualProfile ориентира не должен быть пустым.");

        // The count includes the beacon itself, so a value of 1 means no other decoration shares
        // its profile.
        int sameProfileCount = cfg.Sector.Decorations.Count(d => d.VisualProfile == beacon.VisualProfile);
        Assert.That(sameProfileCount, Is.EqualTo(1),
            "visualProfile ориентира должен отличаться от прочих декораций Северного.");
    }
}
