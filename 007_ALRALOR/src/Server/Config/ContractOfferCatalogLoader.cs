/*
 * Loads the contract offer catalogue from JSON and checks it against the loaded world.
 * LoadFromFile resolves the path through the optional content root or the file system and
 * deserializes the catalogue. It then validates it against the allowed cargo type IDs and folds
 * JSON, IO and argument failures into one ArgumentException naming the resolved path.
 * ValidateStations and ValidateWorld run afterwards on a loaded catalogue to check station
 * assignments and coverage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Server.Config;

/// <summary>Loads the server-owned contract source catalogue.</summary>
public static class ContractOfferCatalogLoader
{
    /// <summary>
    /// Without an explicit root the content root comes from the environment, and the fixed relative
    /// path is resolved against it.
    /// </summary>
    public static ContractOfferCatalog LoadDefault(WorldContentRoot? root = null)
        => LoadFromFile("balance/contract-offers.json", root ?? WorldContentRoot.FromEnvironment());

    public static ContractOfferCatalog LoadFromFile(string path, WorldContentRoot? root = null, bool structureOnly = false)
    {
        string full = root?.Resolve(path) ?? Path.GetFullPath(path);
        try
        {
            string text = root?.ReadText(full) ?? ConfigUtf8.Decode(File.ReadAllBytes(full), full);
            var value = JsonSerializer.Deserialize<ContractOfferCatalog>(text,
                structureOnly ? ConfigJson.StructuralOptions : ConfigJson.Options)
                ?? throw new ArgumentException("Каталог контрактов содержит null.");
            // structureOnly selects StructuralOptions for parsing and is also passed on to
            // Validate.
            value.Validate(CargoBayInvariants.AllowedCargoTypeIds, structureOnly);
            return value;
        }
        catch (Exception e) when (e is JsonException or IOException or ArgumentException)
        {
            // The original exception stays as the inner exception, and an ArgumentException thrown
            // by Validate is wrapped too, so callers see one exception type.
            throw new ArgumentException($"Неверный каталог контрактов '{full}': {e.Message}", nameof(path), e);
        }
    }

    /// <summary>Reject assignments to stations absent from the authoritative personal world.</summary>
    public static void ValidateStations(ContractOfferCatalog catalog, IReadOnlySet<StationAddress> stations)
    {
        foreach (StationContractProfile profile in catalog.StationProfiles)
        {
            // Each profile must name a known station before overall coverage is checked.
            if (!stations.Contains(profile.Address))
                throw new ArgumentException($"Неизвестный адрес станции {profile.Address}.");
        }
        catalog.ValidateStationCoverage(stations);
    }

    /// <summary>Validate emission coverage against the exact rooms/sectors loaded by personal runtime.</summary>
    public static void ValidateWorld(ContractOfferCatalog catalog, LoadedGalaxy galaxy,
        IEnumerable<LocationConfig> rooms, bool personal)
    {
        var stations = rooms.Select(room => room.Sector)
            .SelectMany(sector => sector.Stations.Select(station => new StationAddress(sector.SectorId, station.Id)));
        // Personal worlds check coverage of the stations in the loaded rooms; otherwise the
        // starter parcel check also gets every sector ID from the galaxy manifest.
        if (personal) catalog.ValidateStationCoverage(stations);
        else catalog.ValidateStarterParcelWorld(stations,
            galaxy.Manifest.Sectors.Select(entry => entry.SectorId));
    }
}
