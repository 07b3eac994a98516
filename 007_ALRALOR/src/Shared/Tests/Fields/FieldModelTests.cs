/*
 * Checks how EnvironmentDataset.Create materialises typed definitions and instances: what it keeps
 * after callers mutate their inputs, how it orders fields, and which model or base values it
 * refuses. A refusal must come as a FieldValidationException that carries a location and a reason.
 * The Thermal, Circle and Dataset builders at the end also feed FieldGeometryTests, so their
 * defaults set the scale of every geometry expectation there.
 */
using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Fields;

public class FieldModelTests
{
    [Test]
    public void MaterializationCopiesMutableInputsAndSortsIdsOrdinally()
    {
        FieldDefinition definition = Thermal("thermal", 40);
        FieldInstance a = Circle("a", "thermal", 100, .9);
        FieldInstance[] instances = [a, Circle("Z", "thermal", 100, .9), Circle("A", "thermal", 100, .9)];
        FieldDefinition[] definitions = [definition];
        // The dataset is created before the edits below. The assertions pass only if it holds its
        // own copies of the ids, the payload, the shape and both arrays.
        EnvironmentDataset data = EnvironmentDataset.Create(300, 2, 3, definitions, instances);
        definition.DefinitionId = "changed";
        ((ThermalPayload)definition.Payload).DeltaTemperatureK = -999;
        a.FieldId = "changed";
        ((CircleShape)a.Shape).RadiusM = 1;
        definitions[0] = Thermal("other", 40); instances[0] = Circle("other", "thermal", 100, .9);

        Assert.That(data.Count, Is.EqualTo(3));
        // Ordinal order compares char codes, 'A' (65) < 'Z' (90) < 'a' (97), so uppercase ids come
        // first whatever the input order.
        Assert.That(new[] { data.GetFieldId(0), data.GetFieldId(1), data.GetFieldId(2) },
            Is.EqualTo(new[] { "A", "Z", "a" }));
        Assert.That(data.BaseTemperatureK, Is.EqualTo(300));
    }

    [TestCase("definition-id"), TestCase("field-id"), TestCase("duplicate-definition"), TestCase("duplicate-field")]
    [TestCase("dangling"), TestCase("family"), TestCase("payload"), TestCase("negative-wind"), TestCase("negative-resistance")]
    [TestCase("null-payload"), TestCase("null-definition"), TestCase("null-instance"), TestCase("null-definitions"), TestCase("null-instances")]
    public void InvalidTypedModelIsRefusedWithAddress(string mutation)
    {
        FieldDefinition definition = Thermal("thermal", 40);
        FieldInstance instance = Circle();
        FieldDefinition[] definitions = [definition]; FieldInstance[] instances = [instance];
        // Each case breaks one rule: a blank id, a repeated id, an unknown definition reference,
        // an undefined family value, a payload unlike its family, a negative payload, or a null
        // entry or collection.
        switch (mutation)
        {
            case "definition-id": definition.DefinitionId = " "; break;
            case "field-id": instance.FieldId = ""; break;
            case "duplicate-definition": definitions = [definition, Thermal("thermal", 40)]; break;
            case "duplicate-field": instances = [instance, Circle("field", "thermal", 100, .9)]; break;
            case "dangling": instance.DefinitionId = "missing"; break;
            case "family": definition.Family = (FieldFamily)999; break;
            case "payload": definition.Payload = new SolarWindPayload(4); break;
            case "negative-wind": definition.Family = FieldFamily.SolarWind; definition.Payload = new SolarWindPayload(-1); break;
            case "negative-resistance": definition.Family = FieldFamily.ResistiveMedium; definition.Payload = new ResistancePayload(-1); break;
            case "null-payload": definition.Payload = null; break;
            case "null-definition": definitions[0] = null!; break;
            case "null-instance": instances[0] = null!; break;
            case "null-definitions": definitions = null!; break;
            case "null-instances": instances = null!; break;
        }
        FieldValidationException error = Assert.Throws<FieldValidationException>(() => EnvironmentDataset.Create(300, 0, 0, definitions, instances))!;
        // Beyond throwing, the error must name where the problem is through Path and why through
        // Reason.
        Assert.That(error.Path, Is.Not.Empty); Assert.That(error.Reason, Is.Not.Empty);
    }

    /// <summary>
    /// Base temperature must be finite and above zero. The other two base values reject negatives,
    /// infinity and NaN; zero is accepted, as other tests create datasets with 0 for both.
    /// </summary>
    [TestCase(0.0, 0.0, 0.0), TestCase(-1.0, 0.0, 0.0), TestCase(double.NaN, 0.0, 0.0), TestCase(double.PositiveInfinity, 0.0, 0.0)]
    [TestCase(300.0, -1.0, 0.0), TestCase(300.0, 0.0, -1.0), TestCase(300.0, double.PositiveInfinity, 0.0), TestCase(300.0, 0.0, double.NaN)]
    public void InvalidBaseValuesAreRefused(double temperature, double heating, double cooling) =>
        Assert.Throws<FieldValidationException>(() => EnvironmentDataset.Create(temperature, heating, cooling, [], []));

    /// <summary>
    /// Builds a thermal definition whose default id matches Circle's default definition reference.
    /// </summary>
    internal static FieldDefinition Thermal(string id = "thermal", double value = 40) => new(id, FieldFamily.Thermal, new ThermalPayload(value));
    /// <summary>
    /// Builds a circle at the origin with static drift and the other optional settings null. Here
    /// q0 is the fraction of the radius where the fade begins, so 0.9 on a radius of 100 starts it
    /// at 90 m.
    /// </summary>
    internal static FieldInstance Circle(string id = "field", string definition = "thermal", double radius = 100, double q0 = .9) =>
        new(id, definition, Vector2.Zero, new CircleShape(radius), new StaticDrift(), null, q0, null, null);
    /// <summary>
    /// Fixes a base temperature of 300, base values 2 and 3, and a single thermal definition with a
    /// delta of 40.
    /// </summary>
    internal static EnvironmentDataset Dataset(params FieldInstance[] instances) => EnvironmentDataset.Create(300, 2, 3, [Thermal("thermal", 40)], instances);
}
