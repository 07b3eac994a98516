namespace ALRALOR.Network.World
{
    /// <summary>
    /// What picks a remote entity's prefab in EntityPrefabTable: the kind, an asteroid's radius and
    /// type, a ship's hull id, a decoration's visual profile. A live view whose key changes is
    /// respawned.
    /// </summary>
    public readonly record struct EntityPrefabKey(
        RemoteEntityKind Kind,
        float RadiusM = 0f,
        int AsteroidType = 0,
        string HullId = null,
        string VisualProfile = null);
}
