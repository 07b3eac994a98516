using System;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Restoration;

/// <summary>
/// Сопоставляет дескриптор объекта восстановления с каноническим ключом объекта мира
/// (<see cref="WorldObjectKey"/>). Ключ принимается, только если он задан, разбирается, относится к сектору
/// объекта и совпадает с видом объекта. Для ворот он также должен совпадать с якорем jumpPointIdOrZero.
/// Для станции позиция её определения должна совпадать с позицией объекта.
/// </summary>
public static class RestorationObjectBinding
{
    /// <summary>
    /// Возвращает канонический ключ дескриптора. Если ключ не согласован с сектором и объектом,
    /// возвращает ложь и текст ошибки.
    /// </summary>
    public static bool TryResolve(SectorConfigData sector, RestorationObjectData data,
        out WorldObjectKey key, out string error)
    {
        // Both arguments are required. A null here is a caller error, not a configuration error,
        // so it throws instead of returning false.
        if (sector is null)
            throw new ArgumentNullException(nameof(sector));
        if (data is null)
            throw new ArgumentNullException(nameof(data));

        // The out key stays default on every false return. Callers must read it only after a true
        // result.
        key = default;
        // This prefix names both the object and its sector, so every error message can be traced
        // back to its configuration entry.
        var who = $"объект восстановления '{data.LogicalObjectId}' (сектор {sector.SectorId})";

        // A whitespace-only key counts as missing, just like null or empty.
        if (string.IsNullOrWhiteSpace(data.WorldObjectKey))
        {
            error = who + ": worldObjectKey не задан — под этим ключом файл сохранения Personal хранит признак " +
                "«обнаружен» и проект объекта.";
            return false;
        }
        if (!WorldObjectKey.TryParse(data.WorldObjectKey, out var parsed))
        {
            error = who + ": worldObjectKey='" + data.WorldObjectKey + "' не является каноническим ключом объекта " +
                "мира (gate:<сектор>:<ворота> | station:<сектор>:<номер> | platform:<сектор> | " +
                "other:<сектор>:<номер>).";
            return false;
        }
        // The key must point at the sector the object sits in. A well-formed key for another
        // sector is refused.
        if (parsed.SectorId != sector.SectorId)
        {
            error = who + $": worldObjectKey='{data.WorldObjectKey}' указывает на сектор {parsed.SectorId}, " +
                $"а объект стоит в секторе {sector.SectorId}.";
            return false;
        }
        // This check runs before ToKeyKind, because ToKeyKind throws for Unspecified rather than
        // returning a value.
        if (data.ObjectKind == RestorationObjectKind.Unspecified)
        {
            error = who + ": objectKind=Unspecified — вид объекта обязан быть задан (Gate/Station/Platform/Other), " +
                "иначе форму ключа не с чем сверить.";
            return false;
        }
        // The key's prefix must match the declared kind. For example, a "station:..." key on a
        // Gate object is refused.
        if (parsed.Kind != ToKeyKind(data.ObjectKind))
        {
            error = who + $": вид ключа {parsed.Kind} не совпадает с видом объекта {data.ObjectKind}.";
            return false;
        }
        // For gates, the key's local id and JumpPointIdOrZero must match.
        if (data.ObjectKind == RestorationObjectKind.Gate && parsed.LocalId != data.JumpPointIdOrZero)
        {
            error = who + $": worldObjectKey='{data.WorldObjectKey}' называет Ворота {parsed.LocalId}, " +
                $"а якорь объекта — jumpPointIdOrZero={data.JumpPointIdOrZero}.";
            return false;
        }
        if (data.ObjectKind == RestorationObjectKind.Station)
        {
            StationConfigData station = null;
            // A null Stations list is treated as empty, and null entries are skipped. The first
            // station whose Id equals the key's local id is used.
            foreach (var candidate in sector.Stations ?? Array.Empty<StationConfigData>())
                if (candidate != null && candidate.Id == parsed.LocalId)
                {
                    station = candidate;
                    break;
                }

            // When the station is found, the object must carry a Position and it must equal the
            // station's. A missing Position on the object is refused.
            if (station != null && (!data.Position.HasValue || !station.Position.Equals(data.Position.Value)))
            {
                error = who + ": определение станции " + data.WorldObjectKey +
                    " и restoration object обязаны иметь одну позицию.";
                return false;
            }
        }

        // The key is published only after every check has passed.
        key = parsed;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Сопоставляет вид объекта восстановления с видом ключа объекта мира.
    /// Для Unspecified и неизвестных значений бросается исключение.
    /// </summary>
    private static WorldObjectKind ToKeyKind(RestorationObjectKind kind) => kind switch
    {
        RestorationObjectKind.Gate => WorldObjectKind.Gate,
        RestorationObjectKind.Station => WorldObjectKind.Station,
        RestorationObjectKind.Platform => WorldObjectKind.Platform,
        RestorationObjectKind.Other => WorldObjectKind.Other,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "У вида объекта нет формы ключа."),
    };
}
