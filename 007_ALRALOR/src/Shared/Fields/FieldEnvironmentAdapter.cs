using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Fields;

/// <summary>
/// Turns an environment sample into the governor's environment DTO: temperature plus the base
/// external heating and cooling. Each call returns a new DTO. An active solar wind has no thermal
/// coupling in the governor and is refused; passive families (resistance, dust, storm) do not reach it.
/// </summary>
public static class FieldEnvironmentAdapter
{
    public static GovernorEnvironmentV03 Create(EnvironmentSample sample)
    {
        EnvironmentDataset.Require(EnvironmentDataset.Finite(sample.TemperatureK) && sample.TemperatureK > 0d, "sample.temperatureK", "Expected finite positive temperature");
        EnvironmentDataset.Require(EnvironmentDataset.Finite(sample.BaseHeatingW) && sample.BaseHeatingW >= 0d
            && EnvironmentDataset.Finite(sample.BaseCoolingW) && sample.BaseCoolingW >= 0d, "sample.externalPower", "Expected finite nonnegative power");
        EnvironmentDataset.Require(!sample.HasActiveSolarWind, "sample.solarWind", "UnsupportedSolarThermalCoupling");
        return new GovernorEnvironmentV03
        {
            temperatureK = sample.TemperatureK,
            externalHeatingW = sample.BaseHeatingW,
            externalCoolingW = sample.BaseCoolingW,
        };
    }
}
