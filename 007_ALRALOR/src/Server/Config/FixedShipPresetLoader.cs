/*
 * Reads the fixed ship preset manifest and registers its presets. Parse deserializes the manifest
 * and accepts only schema version 1 with a non-blank source and a presets list free of null
 * entries. It then maps each entry to a FixedShipPreset in file order, and LoadFromFile passes the
 * result to FixedShipPresets.Register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Server.Config;

public static class FixedShipPresetLoader
{
    public static void LoadFromFile(string path, WorldContentRoot? root = null)
        => FixedShipPresets.Register(Parse(path, root));

    public static FixedShipPreset[] Parse(string path, WorldContentRoot? root)
    {
        var manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(
            root?.ReadText(path) ?? File.ReadAllText(path), ConfigJson.Options);
        // Entry field values are not checked here; missing JSON members are rejected earlier,
        // during deserialization, because of the required modifiers.
        if (manifest is null || manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.Source) ||
            manifest.Presets is null || manifest.Presets.Any(static entry => entry is null))
            throw new ArgumentException("Неподдерживаемая схема или отсутствующий provenance manifest пресетов: " + path);
        return manifest.Presets
            .Select(entry => new FixedShipPreset(entry.Id, entry.Revision, entry.HullId,
                entry.LoadoutReference, entry.StarterNumber)).ToArray();
    }

    private sealed class Manifest
    {
        public required int SchemaVersion { get; set; }
        public required string Source { get; set; } = string.Empty;
        public required List<Entry> Presets { get; set; } = new();
    }
    private sealed class Entry
    {
        public required string Id { get; set; } = string.Empty;
        public required int Revision { get; set; }
        public required string HullId { get; set; } = string.Empty;
        public required string LoadoutReference { get; set; } = string.Empty;
        public required int StarterNumber { get; set; }
    }
}
