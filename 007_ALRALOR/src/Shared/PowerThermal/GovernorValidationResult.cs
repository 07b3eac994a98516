/*
 * Holds a validation outcome as an ok flag, optional value and refusals.
 */
namespace ALRALOR.Shared.PowerThermal;

public sealed class GovernorValidationResult<T>
{
    public bool ok { get; internal set; }
    public T? value { get; internal set; }
    public GovernorRefusalV03[] errors { get; internal set; }
}
