using Google.Protobuf;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Server.Sky;

/// <summary>Сборка sky-секций протокола из каталога: биндинг сектора, входы по отдаче, демо-набор входов.</summary>
public static class SkyWire
{
    /// <summary>Биндинг сектора в протокольном виде. null — у сектора нет sky-записи.</summary>
    public static SkyBindingProto? BindingFor(SkyCatalog catalog, int sectorId)
        => catalog.TryGetBinding(sectorId, out var binding)
            ? ToProto(binding)
            : null;

    /// <summary>Протокольный вид биндинга.</summary>
    public static SkyBindingProto ToProto(SkyBinding binding)
        => new()
        {
            SectorId = binding.SectorId,
            RecipeKey = binding.RecipeKey,
            CatalogRevision = binding.CatalogRevision,
            SchemaVersion = binding.SchemaVersion,
            InputHash = ByteString.CopyFrom(binding.InputHash.ToBytes())
        };

    /// <summary>Вход одного сектора вместе с его биндингом; null — у сектора нет записи.</summary>
    public static SkySectorInputProto? InputForSector(SkyCatalog catalog, int sectorId)
        => catalog.TryGetEntry(sectorId, out var entry) && catalog.TryGetBinding(sectorId, out var binding)
            ? ToProto(entry, binding)
            : null;

    /// <summary>SkyInputs-сообщение с входами сектора и его гейт-соседей; null — у сектора нет записи.</summary>
    public static ServerMessageProto? BuildInputsMessage(SkyCatalog catalog, int sectorId)
    {
        var entries = catalog.InputsForSectorAndNeighbours(sectorId);
        if (entries.Count == 0) return null;
        var inputs = new SkyInputsProto { SectorId = sectorId };
        foreach (var entry in entries)
        {
            // This cannot return false, because every item returned by
            // InputsForSectorAndNeighbours has an entry.
            catalog.TryGetBinding(entry.SectorId, out var binding);
            inputs.Inputs.Add(ToProto(entry, binding));
        }
        return new ServerMessageProto { SkyInputs = inputs };
    }

    /// <summary>Демо-набор входов: входы всех секторов карты в её порядке; если каталога нет, сектор не в карте или у какого-либо сектора карты нет записи — пустой набор.</summary>
    public static SkyInputsProto BuildDemoInputs(SkyCatalog? catalog, int sectorId, IReadOnlyList<int> map)
    {
        var inputs = new SkyInputsProto { SectorId = sectorId };
        if (catalog is null || !map.Contains(sectorId))
        {
            return inputs;
        }
        // Атомарно: либо все секторы карты с биндингом и входом, либо пусто.
        foreach (var mapSectorId in map)
        {
            if (!catalog.TryGetEntry(mapSectorId, out var entry)
                || !catalog.TryGetBinding(mapSectorId, out var binding))
            {
                // Clearing on the first missing sector keeps the result all-or-nothing, so no
                // partial map is ever returned.
                inputs.Inputs.Clear();
                break;
            }
            inputs.Inputs.Add(ToProto(entry, binding));
        }
        return inputs;
    }

    private static SkySectorInputProto ToProto(SkyCatalogEntry entry, SkyBinding binding)
        => new()
        {
            Binding = ToProto(binding),
            Input = ByteString.CopyFrom(entry.CanonicalBytes.Span)
        };
}
