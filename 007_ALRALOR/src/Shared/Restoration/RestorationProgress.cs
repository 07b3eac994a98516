namespace ALRALOR.Shared.Restoration
{
    /// <summary>
    /// Ход восстановления одного объекта: внесённые кредиты и признак завершения.
    /// </summary>
    public readonly record struct RestorationProgress(long ContributedCredits, bool Completed);
}
