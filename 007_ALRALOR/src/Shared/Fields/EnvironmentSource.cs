/*
 * Reduces every compiled field in a dataset into one environment sample for a position and time.
 * Each field is sampled through FieldGeometrySampler, and only contributions with positive weight
 * count. Thermal deltas are added to the base temperature, dust attenuation and storm power are
 * summed, and wind is flagged if any strength is positive. Those same contributions are then
 * copied in dataset order into the caller's buffer.
 */
namespace ALRALOR.Shared.Fields;

/// <summary>Deterministic, independent environment query.</summary>
public sealed class EnvironmentSource : IEnvironmentSource
{
    private readonly EnvironmentDataset dataset;

    public EnvironmentSource(EnvironmentDataset dataset)
    {
        EnvironmentDataset.Require(dataset != null, "dataset", "Required input");
        this.dataset = dataset;
    }

    public EnvironmentSample Query(EnvironmentQuery query, FieldContribution[] buffer)
    {
        FieldGeometrySampler.Validate(query);
        EnvironmentDataset.Require(buffer != null, "buffer", "Required output buffer");
        int count = 0;
        double thermal = 0d;
        double dust = 0d;
        double storm = 0d;
        bool wind = false;
        // The first pass only counts and sums, so validation and the buffer size check finish
        // before anything is written to the buffer.
        foreach (ref readonly var field in dataset.Fields.AsSpan())
        {
            var contribution = FieldGeometrySampler.Sample(in field, query);
            if (contribution.Weight01 <= 0d) continue;
            count++;
            if (contribution.Dust.HasValue) dust += contribution.Dust.Value.VisualAttenuationPerKm;
            if (contribution.EmStorm.HasValue) storm += contribution.EmStorm.Value.PowerW;
            if (contribution.Thermal.HasValue) thermal += contribution.Thermal.Value.DeltaTemperatureK;
            if (contribution.Wind.HasValue && contribution.Wind.Value.Strength > 0d) wind = true;
        }
        double temperature = dataset.BaseTemperatureK + thermal;
        // Example: a base of 280 K plus summed thermal deltas of -300 K gives -20 K, which throws
        // instead of being returned.
        EnvironmentDataset.Require(EnvironmentDataset.Finite(temperature) && temperature > 0d, "query.temperatureK", "Thermal reduction must be finite and positive");
        EnvironmentDataset.Require(EnvironmentDataset.Finite(dust) && EnvironmentDataset.Finite(storm), "query.peaks", "Nonfinite field reduction");
        if (buffer.Length < count) throw new FieldBufferTooSmallException(count);
        int position = 0;
        // The second pass samples each field again. Sampling depends only on the field and the
        // query, so it picks out the same positive-weight set that was counted above.
        foreach (ref readonly var field in dataset.Fields.AsSpan())
        {
            var contribution = FieldGeometrySampler.Sample(in field, query);
            if (contribution.Weight01 > 0d) buffer[position++] = contribution;
        }
        // The count equals the number of entries written, and buffer slots past it keep their old
        // contents.
        return new EnvironmentSample(temperature, dataset.BaseHeatingW, dataset.BaseCoolingW, count, wind, dust, storm);
    }
}
