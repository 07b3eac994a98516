using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V7.Contracts;

/// <summary>
/// Имя ядра картинки, из которого берётся фасад v7, и его тег кэша sky-kernel-v8:{source}.
/// </summary>
public static class SkyV7KernelSource
{
    /// <summary>
    /// The kernel name and source hash must agree with CacheTag, which is built as
    /// sky-kernel-v8:{source}.
    /// </summary>
    public const string Kernel = "v8";
    public const string SourceSha = "561477e9cc477aaf6750673409832995d5acdfdc";
    public const string BaselineSha = "bc446630d75c1c8356852cf8726e865e9bb0462a";
    public const string ReferenceSha = "a163307136e7986b37c7abda0698aa89c8c6b46f";
    public const int Generator = 2;
    public const string CacheTag = "sky-kernel-v8:561477e9cc477aaf6750673409832995d5acdfdc";
    public static readonly IReadOnlyList<string> PreparationPasses = System.Array.AsReadOnly(new[] { "BG_LOW" });
}

/// <summary>
/// Раскладка звёзд эталонного проекта v8.
/// </summary>
public static class SkyV8StarLayout
{
    public const int ReferenceSize = 2048;
    public const string CacheTag = "stars-angular-2048-v1";

    /// <summary>Выходной размер 1024 считается на 2048, остальные размеры остаются как есть.</summary>
    public static int OutputSize(int size) => size == 1024 ? ReferenceSize : size;
}
