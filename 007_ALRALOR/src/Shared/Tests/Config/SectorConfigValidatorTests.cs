/*
 * Tests SectorConfigValidator.Validate against the production crossroads sector. One test checks
 * that the loaded config passes with no errors. Every other test gets a config from Valid(),
 * changes one field, runs Validate and expects IsValid to be false, often also checking that the
 * joined error text names the offending field or phrase. There is no shared fixture state: each
 * test loads and changes its own instance. The restoration-object tests depend on the production
 * data's shape, which they confirm through their expected messages: sector id 1, a first object
 * anchored to jump point 2 with key 'gate:1:2', and that gate's activation range of 5000.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>Тесты SectorConfigValidator.
/// Production-сектор грузится через WorldContentTestData;
/// мутационные тесты работают на его копии.</summary>
[TestFixture]
public class SectorConfigValidatorTests
{
    /// <summary>
    /// Tests change the returned config in place, so each test calls this once and works only on
    /// that instance.
    /// </summary>
    private static LocationConfig Valid() => WorldContentTestData.LoadPerekrestok();
    private static SectorConfigValidator.ValidationResult Run(LocationConfig c) => SectorConfigValidator.Validate(c);
    /// <summary>
    /// Joins all errors with " | " so one Does.Contain can search every message at once, and a
    /// failed assertion shows the full list; errors ["a", "b"] become "a | b".
    /// </summary>
    private static string Joined(SectorConfigValidator.ValidationResult r) => string.Join(" | ", r.Errors);

    [Test]
    public void ProductionSector_IsValid()
    {
        var r = Run(Valid());
        // Passing Joined(r) as the failure message means a regression in the production data
        // prints exactly what the validator rejected.
        Assert.That(r.IsValid, Is.True, Joined(r));
        // Also checks the error list, so a result marked valid that still carries errors would
        // fail here.
        Assert.That(r.Errors, Is.Empty);
    }

    [Test]
    public void NullConfig_Invalid() => Assert.That(SectorConfigValidator.Validate(null).IsValid, Is.False);

    [Test]
    public void CPrimeZero_Invalid()
    {
        var c = Valid();
        // Zero is rejected, so the check is stricter than non-negative.
        c.CPrime_mps = 0f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("CPrime_mps"));
    }

    [Test]
    public void CPrimeInfinity_Invalid()
    {
        var c = Valid();
        // Infinity is rejected, so the check requires a finite value, not just a positive one.
        c.CPrime_mps = float.PositiveInfinity;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("CPrime_mps"));
    }

    [Test]
    public void WorldWidthZero_Invalid()
    {
        var c = Valid();
        c.WorldWidth_m = 0f;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void ViewRadiusNegative_Invalid()
    {
        var c = Valid();
        // A negative view radius is rejected, and the message must name ViewRadius_m.
        c.ViewRadius_m = -1f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("ViewRadius_m"));
    }

    [Test]
    public void RadialSoftWallNull_Invalid()
    {
        var c = Valid();
        // The expected text is camelCase "radialSoftWall", not the property name; Does.Contain is
        // case-sensitive, so the spelling must match the validator's message exactly.
        c.RadialSoftWall = null;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("radialSoftWall"));
    }

    [Test]
    public void RadialSoftWallRadiusInfinity_Invalid()
    {
        var c = Valid();
        // The null-forgiving operator relies on the production data having a radial soft wall; if
        // it were absent, this line would throw instead of asserting.
        c.RadialSoftWall!.Radius_m = float.PositiveInfinity;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("Radius_m"));
    }

    [Test]
    public void AsteroidFieldSpeedInfinity_Invalid()
    {
        var c = Valid();
        // Like the radial soft wall test, this relies on the production sector having an asteroid
        // field.
        c.AsteroidField!.MaxSpeed_mps = float.PositiveInfinity;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("MaxSpeed_mps"));
    }

    [Test]
    public void ClusterRadiusZero_Invalid()
    {
        var c = Valid();
        // Needs at least one cluster in production data. The expected message carries the indexed
        // path "clusters[0].Radius_m", so validator messages locate the element by index.
        c.AsteroidField!.Clusters[0].Radius_m = 0f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("clusters[0].Radius_m"));
    }

    [Test]
    public void ClusterCenterInfinity_Invalid()
    {
        var c = Valid();
        // A single infinite component is enough to reject the whole vector.
        c.AsteroidField!.Clusters[0].Center = new Vector2(float.PositiveInfinity, 0f);
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void SectorNull_Invalid()
    {
        var c = Valid();
        c.Sector = null;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("sector"));
    }

    [Test]
    public void DuplicateStationId_Invalid()
    {
        var c = Valid();
        // Needs at least two stations. IgnoreCase lets the check pass whether the message writes
        // the word as Id or id.
        c.Sector.Stations[1].Id = c.Sector.Stations[0].Id;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("Id").IgnoreCase);
    }

    [Test]
    public void StationNativeLocaleMustPointAtAuthoredName()
    {
        // nativeLocale — свой контракт, опечатка в нём не должна выживать.
        var c = Valid();
        // No authored name in the production station's NameByLocale is under "de", so nativeLocale
        // must be a key of that dictionary.
        c.Sector.Stations[0].NativeLocale = "de";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("nativeLocale"));
    }

    [Test]
    public void DuplicateZoneId_Invalid()
    {
        var c = Valid();
        var first = c.Sector.Zones[0];
        // Replaces the zone array with the original first zone plus a copy that shares its ZoneId
        // but has Seed + 1. Because the test builds both entries itself, it does not depend on how
        // many zones the production sector has, and only the id collides.
        c.Sector.Zones = new[] {first, new NaturalZoneData { ZoneId = first.ZoneId, ZoneType = first.ZoneType,
            Center = first.Center, Seed = first.Seed + 1, Radius_m = first.Radius_m, VisibilityRange_m = first.VisibilityRange_m,
            DensityHint = first.DensityHint }};
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void DuplicateJumpPointId_Invalid()
    {
        var c = Valid();
        // Needs at least two jump points; the second takes the first's id.
        c.Sector.JumpPoints[1].JumpPointId = c.Sector.JumpPoints[0].JumpPointId;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void JumpPointRotationInfinity_Invalid()
    {
        var c = Valid();
        // Rotation must be finite, just like positions and radii.
        c.Sector.JumpPoints[0].Rotation_deg = float.PositiveInfinity;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void JumpPointNegativeDestinationSectorId_Invalid()
    {
        var c = Valid();
        // A negative destination sector id is rejected.
        c.Sector.JumpPoints[0].DestinationSectorIdOrNull = -1;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void JumpPointNegativeDestinationJumpPointId_Invalid()
    {
        var c = Valid();
        // The destination jump point id is checked separately from the destination sector id.
        c.Sector.JumpPoints[0].DestinationJumpPointIdOrNull = -1;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void JumpPointConditionIsActiveMismatch_Invalid()
    {
        var c = Valid();
        // Validate runs a second time here only to build the failure message, which is harmless
        // because validation does not change the config.
        c.Sector.JumpPoints[0].IsActive = false; // condition остаётся Active
        Assert.That(Run(c).IsValid, Is.False, Joined(Run(c)));
    }

    [Test]
    public void DuplicateDecorationId_Invalid()
    {
        var c = Valid();
        // Needs at least two decorations in the production sector.
        c.Sector.Decorations[1].Id = c.Sector.Decorations[0].Id;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void StationDockRadiusZero_Invalid()
    {
        var c = Valid();
        c.Sector.Stations[0].DockRadius_m = 0f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("DockRadius_m"));
    }

    [Test]
    public void StationZoneFieldInfinity_Invalid()
    {
        var c = Valid();
        // The expected message uses the camelCase name "welcomeZoneRadius_m", so the spelling must
        // match the validator's text.
        c.Sector.Stations[0].WelcomeZoneRadius_m = float.PositiveInfinity;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("welcomeZoneRadius_m"));
    }

    [Test]
    public void StationOutsideBounds_Invalid()
    {
        var c = Valid();
        // An x coordinate of 500000 lies outside the production sector's bounds, which the test
        // expects the message to say as "outside sector bounds".
        c.Sector.Stations[0].Position = new Vector2(500000f, 0f);
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("outside sector bounds"));
    }

    [Test]
    public void EmptyStationLocale_Invalid()
    {
        var c = Valid();
        // Empties the existing dictionary in place instead of replacing it, so the station still
        // has a dictionary, just an empty one.
        c.Sector.Stations[0].NameByLocale.Clear();
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("nameByLocale"));
    }

    [Test]
    public void BlankLocaleValue_Invalid()
    {
        var c = Valid();
        // A whitespace-only value counts as blank; the "ru" entry is overwritten rather than
        // removed.
        c.Sector.Stations[0].NameByLocale["ru"] = "   ";
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void BlankProducedCargoId_Invalid()
    {
        var c = Valid();
        // Needs at least one produced cargo id on the first station; a whitespace-only id is
        // rejected like an empty one.
        c.Sector.Stations[0].ProducedCargoIds[0] = "  ";
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void DockingDurationZero_Invalid()
    {
        var c = Valid();
        // A zero docking duration is rejected, and the message must name DockingDuration_s.
        c.Sector.Stations[0].DockingDuration_s = 0f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("DockingDuration_s"));
    }

    [Test]
    public void UndockExitDistanceNotGreaterThanDockRadius_Invalid()
    {
        var c = Valid();
        // Sets the exit distance equal to the dock radius; rejecting the equal case shows the exit
        // distance must be strictly greater, so with a dock radius of 300 an exit of 300 fails.
        c.Sector.Stations[0].UndockExitDistance_m = c.Sector.Stations[0].DockRadius_m;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("UndockExitDistance_m"));
    }

    [Test]
    public void ZoneRadiusZero_Invalid()
    {
        var c = Valid();
        c.Sector.Zones[0].Radius_m = 0f;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void JumpPointBeaconInfinity_Invalid()
    {
        var c = Valid();
        // An infinite beacon visibility range is rejected like any other non-finite distance.
        c.Sector.JumpPoints[0].BeaconVisibilityRange_m = float.PositiveInfinity;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void DecorationSizeZero_Invalid()
    {
        var c = Valid();
        c.Sector.Decorations[0].Size_m = 0f;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void PlatformSizeZero_Invalid()
    {
        var c = Valid();
        // The production sector must have a platform, or this line throws before validation.
        c.Sector.Platform.Size_m = 0f;
        Assert.That(Run(c).IsValid, Is.False);
    }

    [Test]
    public void BlankStationVisualProfile_Invalid()
    {
        var c = Valid();
        // A whitespace-only visual profile counts as blank.
        c.Sector.Stations[0].VisualProfile = "   ";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("visualProfile"));
    }

    [Test]
    public void InactiveBoundaryNodeInfinity_Invalid()
    {
        var c = Valid();
        // softWall activation > intercept ⇒ inactive-зона инспектируется и ловит ∞.
        c.SoftWall = new SoftWallConfig { ActivationDistance_m = float.PositiveInfinity,
            MaxReturnAccel_mps2 = 200f, CurveExponent = 2f };
        // The expected text "softWall.ActivationDistance_m" shows that the message qualifies the
        // field with its parent section.
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("softWall.ActivationDistance_m"));
    }

    [Test]
    public void LeaveHysteresisFactorBelowOne_Invalid()
    {
        var c = Valid();
        // A factor of 0.9 is below 1 and is rejected.
        c.Sector.Stations[0].LeaveHysteresisFactor = 0.9f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("leaveHysteresisFactor"));
    }

    [Test]
    public void CollisionRestitutionAboveOne_Invalid()
    {
        var c = Valid();
        // A restitution of 1.5 is above 1 and is rejected.
        c.AsteroidField!.CollisionRestitution = 1.5f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("CollisionRestitution"));
    }

    // ---- проектные объекты восстановления ----

    private static RestorationObjectData FirstObject(LocationConfig c) => c.Sector.RestorationObjects[0];

    [Test]
    public void RestorationObject_NonPositiveProjectId_Invalid()
    {
        var c = Valid();
        FirstObject(c).ProjectId = 0; // 0 = «не задан» — для объекта невалиден
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("projectId"));
    }

    [Test]
    public void RestorationObject_BlankLogicalObjectId_Invalid()
    {
        var c = Valid();
        FirstObject(c).LogicalObjectId = "   ";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("logicalObjectId"));
    }

    [Test]
    public void RestorationObject_DuplicateProjectIdWithinSector_Invalid()
    {
        var c = Valid();
        // Needs at least two restoration objects; the second takes the first's projectId.
        c.Sector.RestorationObjects[1].ProjectId = FirstObject(c).ProjectId;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("duplicate restoration projectId"));
    }

    [Test]
    public void RestorationObject_DuplicateLogicalObjectIdWithinSector_Invalid()
    {
        var c = Valid();
        // Duplicate logical ids get their own message, separate from duplicate projectIds.
        c.Sector.RestorationObjects[1].LogicalObjectId = FirstObject(c).LogicalObjectId;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("duplicate restoration logicalObjectId"));
    }

    // logicalObjectId, который разбирается как ключ объекта мира, запрещён.
    [TestCase("gate:1:3")]
    [TestCase("station:1:1")]
    [TestCase("platform:1")]
    [TestCase("other:1:1")]
    public void RestorationObject_LogicalObjectIdParsedAsWorldObjectKey_Invalid(string logicalObjectId)
    {
        var c = Valid();
        // Each case has the colon-separated form of a world-object key, covering gate, station,
        // platform and "other" prefixes. The message must quote the rejected id and carry the
        // phrase about a world-object key.
        FirstObject(c).LogicalObjectId = logicalObjectId;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain($"logicalObjectId='{logicalObjectId}'").And.Contain("ключ объекта мира"));
    }

    [Test]
    public void RestorationObject_OrdinaryLogicalObjectId_StaysValid()
    {
        // Обычный якорь не является ключом объекта мира и валиден.
        var c = Valid();
        // An id with no colon structure is not taken for a world-object key, which guards against
        // rejecting ordinary ids too broadly.
        FirstObject(c).LogicalObjectId = "crossroads_gate_tianya_2";
        var r = Run(c);
        Assert.That(r.IsValid, Is.True, Joined(r));
    }

    [Test]
    public void RestorationObject_GateAnchor_InteractionRangeDiffersFromGateActivationRange_Invalid()
    {
        var c = Valid();
        FirstObject(c).InteractionRange_m = 4000f; // не равно activationRange_m ворот-якоря = 5000
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        // Both the object's range and the gate's range must appear in the message, so a reader can
        // see the mismatch without opening the data.
        Assert.That(Joined(r), Does.Contain("interactionRange_m=4000").And.Contain("activationRange_m=5000"));
    }

    [TestCase(4000f, false)]
    [TestCase(5000f, true)]
    public void RestorationObject_StationBinding_InteractionRangeMustEqualCommunicationZone(
        float range, bool valid)
    {
        // Зона связи станции = 5000; отличающийся interactionRange_m невалиден.
        var c = Valid();
        var aurora = c.Sector.Stations[0];
        Assert.That(aurora.Id, Is.EqualTo(1), "guard: первая станция Перекрёстка — Аврора");
        // Copies the array into a list because an array cannot grow; the result is written back at
        // the assignment below.
        var objects = new System.Collections.Generic.List<RestorationObjectData>(c.Sector.RestorationObjects);
        // The probe is built to be valid in every other respect: a fresh projectId and logical id,
        // a key for station 1 in sector 1 with a matching Station kind, Aurora's position, names
        // and one positive requirement. That leaves the interaction range as the only thing that
        // varies.
        objects.Add(new RestorationObjectData
        {
            ProjectId = 90,
            LogicalObjectId = "crossroads_station_probe",
            WorldObjectKey = "station:1:1",
            ObjectKind = RestorationObjectKind.Station,
            NameByLocale = new() { ["ru"] = "Проба", ["en"] = "Probe" },
            Position = aurora.Position,
            InteractionRange_m = range,
            Requirements = new[] { new ProjectRequirementData { ResourceId = "credits", Required = 100, AvailableInDemo = true } },
        });
        c.Sector.RestorationObjects = objects.ToArray();

        var r = Run(c);
        // The same setup must pass at 5000 and fail at 4000, which pins the rule to equality with
        // the communication zone radius.
        Assert.That(r.IsValid, Is.EqualTo(valid), Joined(r));
        if (!valid)
        {
            Assert.That(Joined(r),
                Does.Contain("interactionRange_m=4000").And.Contain("communicationZoneRadius_m=5000"));
        }
    }

    [Test]
    public void RestorationObject_ReferencesMissingJumpPoint_Invalid()
    {
        var c = Valid();
        // The jump point id 99 is absent from the sector's jump points, so the anchor cannot be
        // resolved and the message says no such gate exists in the sector.
        FirstObject(c).JumpPointIdOrZero = 99; // нет в sector.JumpPoints
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("таких Ворот в секторе нет"));
    }

    [Test]
    public void RestorationObject_BothGateAnchorAndPosition_Invalid()
    {
        var c = Valid();
        // The first object keeps its gate anchor, so adding a position gives it two anchors at
        // once.
        FirstObject(c).Position = new Vector2(1f, 2f); // jumpPointIdOrZero остаётся якорем
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("заданы одновременно"));
    }

    [Test]
    public void RestorationObject_NeitherGateAnchorNorPosition_Invalid()
    {
        var c = Valid();
        // Clearing both the gate anchor and the position leaves the object with no anchor at all.
        FirstObject(c).JumpPointIdOrZero = 0;
        FirstObject(c).Position = null;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("не задан якорь"));
    }

    [Test]
    public void RestorationObject_EmptyRequirements_Invalid()
    {
        var c = Valid();
        // An empty requirement array is rejected with the message "requirements must not be
        // empty".
        FirstObject(c).Requirements = System.Array.Empty<ProjectRequirementData>();
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("requirements must not be empty"));
    }

    [Test]
    public void RestorationObject_NonPositiveRequiredAmount_Invalid()
    {
        var c = Valid();
        // A required amount of zero is rejected, so amounts must be strictly positive.
        FirstObject(c).Requirements[0].Required = 0;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("required must be > 0"));
    }

    [Test]
    public void RestorationObject_BlankResourceId_Invalid()
    {
        var c = Valid();
        // An empty resourceId is rejected, and the message must name resourceId.
        FirstObject(c).Requirements[0].ResourceId = "";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("resourceId"));
    }

    [Test]
    public void RestorationObject_NonPositiveInteractionRange_Invalid()
    {
        var c = Valid();
        // An interaction range of zero is rejected.
        FirstObject(c).InteractionRange_m = 0f;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("interactionRange_m"));
    }

    [Test]
    public void RestorationObject_EmptyLocales_Invalid()
    {
        var c = Valid();
        // Replaces the names with an empty dictionary, so at least one locale entry is required.
        FirstObject(c).NameByLocale = new();
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("nameByLocale"));
    }

    [Test]
    public void RestorationObject_BlankWorldObjectKey_Invalid()
    {
        // Пустой ключ объекта мира — ошибка загрузки.
        var c = Valid();
        // A whitespace-only key is treated as unset, not as a malformed key.
        FirstObject(c).WorldObjectKey = "   ";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("worldObjectKey не задан"));
    }

    [Test]
    public void RestorationObject_NonCanonicalWorldObjectKey_Invalid()
    {
        var c = Valid();
        // "02" is numerically 2 but is not canonical, so keys are compared as text in one exact
        // form rather than just parsed.
        FirstObject(c).WorldObjectKey = "station:02:1";
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("не является каноническим ключом"));
    }

    [Test]
    public void RestorationObject_WorldObjectKeyOfForeignSector_Invalid()
    {
        var c = Valid();
        FirstObject(c).WorldObjectKey = "gate:2:2"; // сектор 2 ≠ sectorId этого сектора (1)
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("указывает на сектор 2"));
    }

    [Test]
    public void RestorationObject_WorldObjectKeyKindMismatch_Invalid()
    {
        var c = Valid();
        FirstObject(c).WorldObjectKey = "station:1:2"; // station-ключ у Gate-объекта
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("вид ключа Station не совпадает с видом объекта Gate"));
    }

    [Test]
    public void RestorationObject_UnspecifiedObjectKind_Invalid()
    {
        var c = Valid();
        // Unspecified is rejected, so every object must declare a concrete kind.
        FirstObject(c).ObjectKind = RestorationObjectKind.Unspecified;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("objectKind=Unspecified"));
    }

    [Test]
    public void RestorationObject_GateKeyLocalIdDiffersFromAnchor_Invalid()
    {
        var c = Valid();
        FirstObject(c).WorldObjectKey = "gate:1:1"; // ключ называет ворота 1, якорь — №2
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("называет Ворота 1, а якорь объекта — jumpPointIdOrZero=2"));
    }

    [Test]
    public void RestorationObject_DuplicateWorldObjectKeyWithinSector_Invalid()
    {
        var c = Valid();
        var second = c.Sector.RestorationObjects[1];
        // Copies both the anchor and the key, so the second object stays consistent with its own
        // key and only the duplicate-key error shows up. The expected 'gate:1:2' is the first
        // object's production key.
        second.JumpPointIdOrZero = FirstObject(c).JumpPointIdOrZero;
        second.WorldObjectKey = FirstObject(c).WorldObjectKey;
        var r = Run(c);
        Assert.That(r.IsValid, Is.False);
        Assert.That(Joined(r), Does.Contain("duplicate restoration worldObjectKey='gate:1:2'"));
    }
}
