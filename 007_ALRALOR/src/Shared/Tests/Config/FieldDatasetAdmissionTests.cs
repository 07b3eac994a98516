/*
 * Tests that a sector environment configuration is checked before any runtime data is built from
 * it. Each refusal case starts from a valid one-definition, one-instance section, breaks a single
 * rule, and passes it to RefusesBeforeMaterializer, which fails unless validation throws before
 * the materializer delegate runs. Other tests probe the count, UTF-8 and total-size limits at
 * their boundaries, optional profile envelopes, and canonical encoding. They also check that the
 * runtime keeps copies independent of the caller's input and of what it hands out.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using static ALRALOR.Shared.Tests.Fields.FieldModelTests;

namespace ALRALOR.Shared.Tests.Config;
using static ALRALOR.Shared.Tests.PowerThermal.GovernorFixtureV03;

public class FieldDatasetAdmissionTests
{
    /// <summary>
    /// Returns a new instance on every call, so a test that edits the base of one section cannot
    /// affect another section or the separate base argument passed to Create.
    /// </summary>
    internal static GovernorEnvironmentV03 Base() => new() { temperatureK = 300, externalHeatingW = 2, externalCoolingW = 3 };
    /// <summary>
    /// The valid starting point: one thermal definition and one instance that references it by the
    /// id "thermal".
    /// </summary>
    internal static SectorEnvironmentConfig Section() => new()
    {
        Base = Base(),
        Definitions = new[] { Thermal("thermal", 40) },
        Instances = new[] { Circle("field", "thermal", 100, .9) }
    };
    /// <summary>
    /// Each case changes exactly one thing in the valid section, so a refusal can only come from
    /// that change.
    /// </summary>
    [TestCase("duplicate-definition")] [TestCase("duplicate-field")] [TestCase("dangling")] [TestCase("family-payload")]
    [TestCase("unknown-family")] [TestCase("unknown-shape")] [TestCase("unknown-drift")] [TestCase("radii")]
    [TestCase("edge")] [TestCase("winding")] [TestCase("nonfinite-payload")] [TestCase("nonfinite-center")]
    [TestCase("nonfinite-base")] [TestCase("nonpositive-temperature")] [TestCase("negative-heating")]
    [TestCase("invalid-period")] [TestCase("thermal-underflow")] [TestCase("thermal-overflow")]
    [TestCase("null-definitions")] [TestCase("null-instance")] [TestCase("null-base")] [TestCase("blank-id")]
    public void InvalidDataRefusesBeforeMaterializer(string fault)
    {
        SectorEnvironmentConfig section = Section();
        switch (fault)
        {
            case "duplicate-definition":
                section.Definitions = new[] { Thermal("thermal", 40), Thermal("thermal", 40) };
                break;
            case "duplicate-field":
                section.Instances = new[] { Circle("field", "thermal", 100, .9), Circle("field", "thermal", 100, .9) };
                break;
            case "dangling":
                section.Instances[0].DefinitionId = "missing";
                break;
            case "family-payload":
                section.Definitions[0].Payload = new SolarWindPayload(1);
                break;
            case "unknown-family":
                section.Definitions[0].Family = (FieldFamily)999;
                break;
            case "unknown-shape":
                section.Instances[0].Shape = null;
                break;
            case "unknown-drift":
                section.Instances[0].Drift = null;
                break;
            case "radii":
                ((CircleShape)section.Instances[0].Shape).RadiusM = -1;
                break;
            case "edge":
                section.Instances[0].EdgeStartQ0 = -.01;
                break;
            case "winding":
                section.Instances[0].WindingSign = 1;
                break;
            case "nonfinite-payload":
                ((ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = double.NaN;
                break;
            case "nonfinite-center":
                section.Instances[0].BaseCenter = new Vector2(float.PositiveInfinity, 0);
                break;
            case "nonfinite-base":
                section.Base.externalCoolingW = double.PositiveInfinity;
                break;
            case "nonpositive-temperature":
                section.Base.temperatureK = 0;
                break;
            case "negative-heating":
                section.Base.externalHeatingW = -1;
                break;
            case "invalid-period":
                // Differs from the drift the section-size test accepts only in its second
                // argument, which is zero here.
                section.Instances[0].Drift = new HarmonicTranslation(1, 0, 0, 0, 1, 0);
                break;
            case "thermal-underflow":
                ((ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = -(double)section.Base.temperatureK;
                break;
            case "thermal-overflow":
                ((ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = double.MaxValue;
                section.Instances = new[] { Circle("a", "thermal", 100, .9), Circle("b", "thermal", 100, .9) };
                break;
            case "null-definitions":
                section.Definitions = null;
                break;
            case "null-instance":
                section.Instances[0] = null;
                break;
            case "null-base":
                section.Base = null;
                break;
            case "blank-id":
                section.Instances[0].FieldId = " ";
                break;
        }
        RefusesBeforeMaterializer(section);
    }

    /// <summary>
    /// Runs Create with a materializer that counts its own calls. It requires a
    /// FieldValidationException whose path mentions "environment" and zero materializer calls. It
    /// returns the exception so callers can check its reason as well.
    /// </summary>
    internal static FieldValidationException RefusesBeforeMaterializer(SectorEnvironmentConfig section,
        GovernorProfileV03[] profiles = null)
    {
        int calls = 0;
        FieldValidationException error = Assert.Throws<FieldValidationException>(() =>
            SectorEnvironmentRuntime.Create(section, Base(), profiles, admitted =>
            {
                calls++;
                return EnvironmentDataset.Create(admitted.Base.temperatureK, admitted.Base.externalHeatingW,
                    admitted.Base.externalCoolingW, admitted.Definitions, admitted.Instances);
            }));
        Assert.That(error.Path, Does.Contain("environment"));
        Assert.That(calls, Is.Zero, "отказ обязан предшествовать compiled arrays/source");
        return error;
    }

    /// <summary>
    /// The limits are 64 definitions and 128 instances. Each is tested one below, at, and one above
    /// the limit.
    /// </summary>
    [TestCase(true, 63, true)] [TestCase(true, 64, true)] [TestCase(true, 65, false)]
    [TestCase(false, 127, true)] [TestCase(false, 128, true)] [TestCase(false, 129, false)]
    public void CountsBeforeMaterialization(bool definitions, int count, bool accepted)
    {
        SectorEnvironmentConfig section = Section();
        if (definitions) section.Definitions = Enumerable.Range(0, count).Select(n => Thermal("d" + n, 40)).ToArray();
        else section.Instances = Enumerable.Range(0, count).Select(n => Circle("f" + n, "thermal", 100, .9)).ToArray();
        // The new definitions use the ids d0, d1 and so on, so the single instance would still
        // point at "thermal". Repointing it to d0 keeps a dangling reference from being the cause
        // of refusal.
        if (definitions) section.Instances[0].DefinitionId = "d0";
        // Dataset.Count follows the instances. When only definitions vary, the section still has
        // one instance, so the expected count is 1.
        if (accepted) Assert.That(SectorEnvironmentRuntime.Create(section, Base()).Dataset.Count, Is.EqualTo(definitions ? 1 : count));
        else RefusesBeforeMaterializer(section);
    }

    [TestCase("definition", 63, true)] [TestCase("definition", 64, true)] [TestCase("definition", 65, false)]
    [TestCase("field", 63, true)] [TestCase("field", 64, true)] [TestCase("field", 65, false)]
    [TestCase("reference", 63, true)] [TestCase("reference", 64, true)] [TestCase("reference", 65, false)]
    [TestCase("field", 0, false)]
    public void Utf8BeforeMaterialization(string target, int bytes, bool accepted)
    {
        SectorEnvironmentConfig section = Section();
        // 'я' takes two bytes in UTF-8, and 'a' takes one. For 65 bytes this gives 32 × 'я' (64
        // bytes) plus "a". For 0 bytes it gives an empty id, which is refused without a UTF-8
        // reason.
        string value = new string('я', bytes / 2) + (bytes % 2 == 1 ? "a" : "");
        if (target == "definition")
        {
            section.Definitions[0].DefinitionId = value;
            // With no instances left, only the definition id's length is under test.
            section.Instances = Array.Empty<FieldInstance>();
        }
        else if (target == "reference")
        {
            section.Instances[0].DefinitionId = value;
            // When the case should be accepted, the definition is renamed to match, so the long
            // reference does not dangle.
            if (accepted) section.Definitions[0].DefinitionId = value;
        }
        else section.Instances[0].FieldId = value;
        if (accepted) Assert.DoesNotThrow(() => SectorEnvironmentRuntime.Create(section, Base()));
        else
        {
            var error = RefusesBeforeMaterializer(section);
            if (bytes > 0) Assert.That(error.Reason, Does.Contain("UTF-8"));
        }
    }

    [TestCase(32767, true)] [TestCase(32768, true)] [TestCase(32769, false)]
    public void SectionBytesBeforeMaterialization(int bytes, bool accepted)
    {
        // Each definition id is two digits plus 62 'd', making 64 ASCII bytes. Using i % 64 below
        // means every definition is referenced by exactly two instances.
        FieldDefinition[] definitions = Enumerable.Range(0, 64).Select(n => Thermal(n.ToString("D2") + new string('d', 62), 0)).ToArray();
        FieldInstance[] instances = Enumerable.Range(0, 128)
            .Select(n => Circle(n.ToString("D3") + new string('f', 31), definitions[n % 64].DefinitionId, 100, .9)).ToArray();
        // Every instance gets the same drift, so its encoding counts toward the measured canonical
        // size.
        foreach (var instance in instances) instance.Drift = new HarmonicTranslation(1, 8, 0, 0, 1, 0);
        // Shortens instance 126's id from 34 to 29 bytes, so the total can be tuned through the
        // last id alone.
        instances[126].FieldId = "126" + new string('f', 26);
        // The id is "x" plus 2 + bytes − 32768 copies of 'f': 2, 3 or 4 bytes for 32767, 32768 and
        // 32769. Each extra byte in this id is expected to add one byte to the canonical output.
        instances[127].FieldId = "x" + new string('f', 2 + bytes - 32768);
        SectorEnvironmentConfig section = new() { Base = Base(), Definitions = definitions, Instances = instances };
        if (accepted) Assert.That(SectorEnvironmentRuntime.Create(section, Base()).CanonicalBytes.Length, Is.EqualTo(bytes));
        else RefusesBeforeMaterializer(section);
    }

    [Category("LeftOut")]
    [TestCase(99D, 0D, 0D)] [TestCase(801D, 0D, 0D)] [TestCase(300D, 101D, 0D)] [TestCase(300D, 0D, 101D)]
    public void ExistingF2EnvelopeRefusesBeforeMaterialization(double temperature, double heating, double cooling)
    {
        SectorEnvironmentConfig section = Section();
        section.Base.temperatureK = temperature;
        section.Base.externalHeatingW = heating;
        section.Base.externalCoolingW = cooling;
        // With the instances removed, only the base values are checked against the profile.
        section.Instances = Array.Empty<FieldInstance>();
        // The profile sets the envelope: 99 K and 801 K are refused, while 100 K and 800 K are
        // admitted by the endpoint test below. Heating or cooling of 101 W is refused, while 100 W
        // is admitted.
        RefusesBeforeMaterializer(section, new[] { Input("T22").profile });
    }
    [Category("LeftOut")]
    [TestCase(500D)] [TestCase(-101D)]
    public void PossibleOverlapIsAdmittedAgainstF2BeforeMaterialization(double delta)
    {
        SectorEnvironmentConfig section = Section();
        ((ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = delta;
        // The two identical instances can overlap, so the stacked values 300 + 2 × 500 and 300 − 2
        // × 101 fall outside the 100–800 K envelope. A single field alone would stay within it.
        section.Instances = new[] { Circle("a", "thermal", 100, .9), Circle("b", "thermal", 100, .9) };
        RefusesBeforeMaterializer(section, new[] { Input("T22").profile });
    }

    [Category("LeftOut")]
    [TestCase(100D, 100D, 100D)] [TestCase(800D, 100D, 100D)]
    public void ExistingF2EnvelopeEndpointsAdmit(double temperature, double heating, double cooling)
    {
        SectorEnvironmentConfig section = Section();
        section.Instances = Array.Empty<FieldInstance>();
        section.Base.temperatureK = temperature;
        section.Base.externalHeatingW = heating;
        section.Base.externalCoolingW = cooling;
        Assert.That(SectorEnvironmentRuntime.Create(section, Base(), new[] { Input("T22").profile }).Dataset.BaseTemperatureK,
            Is.EqualTo(temperature));
    }

    [TestCase(0, 0)] [TestCase(1, 0)] [TestCase(1, 1)]
    public void ZeroAndOneCountsAdmit(int definitions, int instances)
    {
        SectorEnvironmentConfig section = Section();
        if (definitions == 0) section.Definitions = Array.Empty<FieldDefinition>();
        if (instances == 0) section.Instances = Array.Empty<FieldInstance>();
        // Zero definitions or zero instances are both valid. The dataset count matches the number
        // of instances.
        Assert.That(SectorEnvironmentRuntime.Create(section, Base()).Dataset.Count, Is.EqualTo(instances));
    }

    [Test]
    public void CanonicalHashRoundTripAndOwnedCopies()
    {
        SectorEnvironmentConfig section = Section();
        section.Definitions = new[] { Thermal("z", 20), Thermal("a", -10) };
        section.Instances = new[] { Circle("z", "z", 100, .9), Circle("a", "a", 100, .9) };
        SectorEnvironmentRuntime first = SectorEnvironmentRuntime.Create(section, Base());
        SectorEnvironmentConfig copy = JsonSerializer.Deserialize<SectorEnvironmentConfig>(
            JsonSerializer.Serialize(section, ConfigJson.Options), ConfigJson.Options);
        // Reversing the round-tripped arrays checks that the canonical bytes and hash do not
        // depend on the order of definitions or instances.
        Array.Reverse(copy.Definitions); Array.Reverse(copy.Instances);
        SectorEnvironmentRuntime second = SectorEnvironmentRuntime.Create(copy, Base());
        Assert.That(second.CanonicalBytes, Is.EqualTo(first.CanonicalBytes));
        Assert.That(second.Sha256, Is.EqualTo(first.Sha256));
        using SHA256 sha = SHA256.Create();
        // The stored hash must be the SHA-256 of the canonical bytes.
        Assert.That(first.Sha256, Is.EqualTo(sha.ComputeHash(first.CanonicalBytes)));
        // This line and the next mutate the returned arrays, the original section and a
        // ConfigCopy. The asserts after them require that none of these changes reach the runtime.
        first.CanonicalBytes[0] ^= 255; first.Sha256[0] ^= 255;
        section.Base.temperatureK = 900; ((ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = 999;
        SectorEnvironmentConfig callerCopy = first.ConfigCopy();
        callerCopy.Instances[0].BaseCenter = new Vector2(999, 0); callerCopy.Base.temperatureK = 1;
        Assert.That(first.CanonicalBytes, Is.EqualTo(second.CanonicalBytes));
        Assert.That(first.Sha256, Is.EqualTo(second.Sha256));
        // 300 K base plus 20 and minus 10 from the two fields gives 310 K. This shows the later
        // writes of 900 and 999 to the caller's section had no effect. The buffer holds one
        // contribution per field.
        Assert.That(first.CreateSource().Query(new EnvironmentQuery(Vector2.Zero, 0),
            new FieldContribution[2]).TemperatureK, Is.EqualTo(310));
    }
}
