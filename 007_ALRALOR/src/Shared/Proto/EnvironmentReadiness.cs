namespace ALRALOR.Shared.Proto;

/// <summary>
/// Проверяет, что подготовленное окружение соответствует ожидаемому токену и общей привязке часов.
/// </summary>
public static class EnvironmentReadiness
{
    /// <summary>
    /// previousConditions lets a caller add an earlier gate; false short-circuits everything else.
    /// The clock must be the same common binding that ValidateClock requires.
    /// </summary>
    public static bool IsReady(EnvironmentContextToken expected,
        PreparedEnvironment prepared, bool previousConditions = true) =>
        previousConditions && expected != null && prepared != null && expected.Equals(prepared.Token) &&
        prepared.Binding.AnchorTick == 0UL && prepared.Binding.AnchorTimeSeconds == 0D &&
        prepared.Binding.StepDurationSeconds == 1D / 30D;
}
