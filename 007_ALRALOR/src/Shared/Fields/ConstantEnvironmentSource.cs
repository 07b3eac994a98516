/*
 * Answers environment queries from a dataset built with a fixed base temperature, heating and
 * cooling and with empty definition and instance lists, passing each query to an
 * EnvironmentSource.
 */
namespace ALRALOR.Shared.Fields;

public sealed class ConstantEnvironmentSource : IEnvironmentSource
{
    private readonly EnvironmentSource source;

    public ConstantEnvironmentSource(double temperatureK, double externalHeatingW, double externalCoolingW)
        => source = new EnvironmentSource(EnvironmentDataset.Create(temperatureK, externalHeatingW, externalCoolingW, Array.Empty<FieldDefinition>(), Array.Empty<FieldInstance>()));

    public EnvironmentSample Query(EnvironmentQuery query, FieldContribution[] buffer) => source.Query(query, buffer);
}
