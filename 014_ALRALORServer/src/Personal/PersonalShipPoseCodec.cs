/*
 * Converts a stored ship pose between JSON and PersonalShipPoseState, then turns a loaded state
 * into a runtime pose that fits the current map. Reading a bad node does not throw; it returns a
 * state carrying CorruptReason, which ToPose turns into null. Resolve chooses between the
 * shipPoseOnMap and legacy shipPose nodes and keeps a pose as saved only when its map version
 * matches. Otherwise it rebuilds a docked pose at its station's current position or gives up with
 * null.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace ALRALOR.Server.Personal;

/// <summary>Узел позы корабля (migration-source.md §3.3.6) с необязательной
/// версией карт <c>mapVersion</c>. Некорректная поза остаётся
/// явным неуспешным результатом (<c>CorruptReason</c>), а не исключением.</summary>
internal sealed class PersonalShipPoseStateConverter : JsonConverter<PersonalShipPoseState>
{
    public override PersonalShipPoseState Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind == System.Text.Json.JsonValueKind.Null)
            return null;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            return Corrupt("узел shipPose не объект");
        // Seven numbers are required. If one is missing, non-numeric or out of range (for
        // sectorId, a fraction or a value beyond int), the whole node is corrupt.
        if (!TryInt(root, "sectorId", out var sectorId) ||
            !TryDouble(root, "x", out var x) ||
            !TryDouble(root, "y", out var y) ||
            !TryDouble(root, "heading", out var heading) ||
            !TryDouble(root, "velocityX", out var velocityX) ||
            !TryDouble(root, "velocityY", out var velocityY) ||
            !TryDouble(root, "angularVelocity", out var angularVelocity))
            return Corrupt("в узле shipPose нет обязательного числа или оно не читается");
        // Only the literal true counts as docked; false, a missing field or any other value gives
        // false.
        var docked = root.TryGetProperty("docked", out var dockedNode) &&
            dockedNode.ValueKind == System.Text.Json.JsonValueKind.True;
        // stationId is optional and lenient: an absent or unreadable value becomes 0 instead of
        // making the node corrupt.
        var stationId = TryInt(root, "stationId", out var station) ? station : 0;
        int? mapVersion = null;
        // Unlike stationId, a present mapVersion must be a readable int, so "mapVersion": null or
        // a string makes the node corrupt.
        if (root.TryGetProperty("mapVersion", out _))
        {
            if (!TryInt(root, "mapVersion", out var version))
                return Corrupt("версия карт в узле позы не читается");
            mapVersion = version;
        }
        return new PersonalShipPoseState
        {
            MapVersion = mapVersion,
            SectorId = sectorId,
            X = x,
            Y = y,
            Heading = heading,
            VelocityX = velocityX,
            VelocityY = velocityY,
            AngularVelocity = angularVelocity,
            Docked = docked,
            StationId = stationId,
        };
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        PersonalShipPoseState value,
        System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // mapVersion is written only when set, so a state without it reads back with MapVersion
        // null.
        if (value.MapVersion is { } mapVersion)
            writer.WriteNumber("mapVersion", mapVersion);
        writer.WriteNumber("sectorId", value.SectorId);
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteNumber("heading", value.Heading);
        writer.WriteNumber("velocityX", value.VelocityX);
        writer.WriteNumber("velocityY", value.VelocityY);
        writer.WriteNumber("angularVelocity", value.AngularVelocity);
        writer.WriteBoolean("docked", value.Docked);
        writer.WriteNumber("stationId", value.StationId);
        writer.WriteEndObject();
    }

    private static PersonalShipPoseState Corrupt(string reason)
        => new() { CorruptReason = reason };

    private static bool TryDouble(System.Text.Json.JsonElement root, string name, out double value)
    {
        value = 0;
        // The node must be a JSON number; a numeric string such as "1.5" fails.
        return root.TryGetProperty(name, out var node) &&
            node.ValueKind == System.Text.Json.JsonValueKind.Number &&
            node.TryGetDouble(out value);
    }

    private static bool TryInt(System.Text.Json.JsonElement root, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for 2.5 or 3000000000, and that failure fails the caller's check.
        return root.TryGetProperty(name, out var node) &&
            node.ValueKind == System.Text.Json.JsonValueKind.Number &&
            node.TryGetInt32(out value);
    }
}

internal static class PersonalShipPoseMapResolver
{
    /// <summary>Поза в текущей версии карт (<c>shipPoseOnMap</c>) применяется
    /// как есть; поза другой версии карт (в том числе <c>shipPose</c> как v1)
    /// применяется только через стыковку со станцией (§3.3.6): непристыкованная
    /// поза не угадывается и возвращается как null без изменения данных на диске.</summary>
    internal static Shared.Personal.PersonalShipPose Resolve(
        PersonalWorldStateDocument document,
        Config.LoadedGalaxy galaxy,
        int currentMapVersion = 2)
    {
        // shipPoseOnMap takes precedence. shipPose is read only when shipPoseOnMap is absent, and
        // its own mapVersion field is ignored in favour of the legacy version 1.
        if (document.ShipPoseOnMap is { } onMap)
            return ResolveNode(onMap, onMap.MapVersion, galaxy, currentMapVersion);
        return document.ShipPose is { } legacy
            ? ResolveNode(legacy, PersonalWorldStateDocument.LegacyShipPoseMapVersion, galaxy, currentMapVersion)
            : null;
    }

    private static Shared.Personal.PersonalShipPose ResolveNode(
        PersonalShipPoseState node,
        int? mapVersion,
        Config.LoadedGalaxy galaxy,
        int currentMapVersion)
    {
        var pose = node.ToPose();
        if (pose is null)
            return null;
        // A shipPoseOnMap node without mapVersion passes null here, which never equals
        // currentMapVersion, so it takes the docking route too.
        if (mapVersion == currentMapVersion)
            return pose;
        // Without a galaxy there is no station to place the ship at, so even a docked pose is
        // dropped.
        if (!pose.Docked || galaxy is null)
            return null;
        var sector = galaxy.Sectors
            .Select(config => config.Sector)
            .FirstOrDefault(candidate => candidate?.SectorId == pose.SectorId);
        var station = sector?.Stations.FirstOrDefault(candidate => candidate.Id == pose.StationId);
        // Worked case: a v1 pose docked at station 4 in sector 3, with current version 2, comes
        // back at station 4's position. It keeps its saved heading, gets zero linear and angular
        // velocity, and has Docked true. If sector 3 or station 4 is missing, the result is null.
        return station is null
            ? null
            : new Shared.Personal.PersonalShipPose(
                pose.SectorId,
                station.Position.X,
                station.Position.Y,
                pose.Heading,
                0f,
                0f,
                0f,
                true,
                pose.StationId);
    }
}
