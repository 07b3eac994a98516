using ALRALOR.Shared;
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.World
{
    public sealed class EntityViewDiffResult
    {
        public IReadOnlyList<uint> ToSpawn { get; }
        public IReadOnlyList<uint> ToFollow { get; }
        public IReadOnlyList<uint> ToDespawn { get; }

        public EntityViewDiffResult(IReadOnlyList<uint> toSpawn, IReadOnlyList<uint> toFollow, IReadOnlyList<uint> toDespawn)
        {
            ToSpawn = toSpawn;
            ToFollow = toFollow;
            ToDespawn = toDespawn;
        }
    }

    public static class WorldEntityViewDiff
    {
        /// <summary>
        /// Null inputs count as empty sets, and duplicates collapse. Example: snapshot {1,2}, live
        /// {2,3} gives spawn {1}, follow {2}, despawn {3}. List order follows HashSet enumeration
        /// and is not guaranteed.
        /// </summary>
        public static EntityViewDiffResult Compute(IReadOnlyCollection<uint>? snapshotIds, IReadOnlyCollection<uint>? liveViewIds)
        {
            var snapshot = ToSet(snapshotIds);
            var live = ToSet(liveViewIds);
            var toSpawn = new List<uint>();
            var toFollow = new List<uint>();
            var toDespawn = new List<uint>();
            foreach (var id in snapshot)
            {
                if (live.Contains(id))
                    toFollow.Add(id);
                else
                    toSpawn.Add(id);
            }

            foreach (var id in live)
            {
                if (!snapshot.Contains(id))
                    toDespawn.Add(id);
            }

            return new EntityViewDiffResult(toSpawn, toFollow, toDespawn);
        }

        private static HashSet<uint> ToSet(IReadOnlyCollection<uint>? ids)
        {
            var output = new HashSet<uint>();
            if (ids == null) return output;
            foreach (var id in ids) output.Add(id);
            return output;
        }
    }

    /// <summary>A read-only, world-free description of one server entity view.</summary>
    public readonly struct DesiredEntityView
    {
        public readonly uint EntityId;
        public readonly RemoteEntityKind Kind;
        public readonly EntityPrefabKey PrefabKey;
        public readonly Vector2 Position;
        public readonly float Rotation;

        public DesiredEntityView(uint entityId, RemoteEntityKind kind, EntityPrefabKey prefabKey,
            Vector2 position, float rotation)
        {
            EntityId = entityId;
            Kind = kind;
            PrefabKey = prefabKey;
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>In-world remote entity views. Owns {id → IEntityView}; reconciles them against the FULL
    /// snapshot-id membership set.</summary>
    public sealed class WorldEntityViewSet
    {
        private readonly IEntityViewFactory _factory;
        private readonly Dictionary<uint, IEntityView> _views = new Dictionary<uint, IEntityView>();
        // The prefab key each live view was spawned against — a surviving id with DIFFERENT
        // prefab key must not transform the old prefab in-place; it tears the old view down and
        // spawns the new prefab.
        private readonly Dictionary<uint, EntityPrefabKey> _prefabKeys = new Dictionary<uint, EntityPrefabKey>();
        // Reused per-apply scratch: _snapshotIds collects the membership in desired order with
        // dedup left to the diff's HashSet conversion.
        private readonly List<uint> _snapshotIds = new List<uint>();
        private readonly List<uint> _liveIds = new List<uint>();

        public WorldEntityViewSet(IEntityViewFactory factory)
        {
            _factory = factory;
        }

        public int Count => _views.Count;
        public IReadOnlyCollection<uint> LiveIds => _views.Keys;

        /// <summary>One reconciliation pass, FULL membership, via the pure <see cref="WorldEntityViewDiff"/>:
        /// ToSpawn spawns from the current desired state, ToDespawn destroys exactly once,
        /// ToFollow applies the current desired state.</summary>
        public void Apply(IReadOnlyCollection<DesiredEntityView>? desired)
        {
            var desiredById = new Dictionary<uint, DesiredEntityView>();
            _snapshotIds.Clear();
            if (desired != null)
            {
                // For a duplicate EntityId the last entry wins the state, while the id keeps the
                // position of its first occurrence.
                foreach (var view in desired)
                {
                    if (!desiredById.ContainsKey(view.EntityId))
                        _snapshotIds.Add(view.EntityId);
                    desiredById[view.EntityId] = view;
                }
            }

            _liveIds.Clear();
            // The live ids are copied into a list because _views changes during the passes below.
            foreach (var id in _views.Keys) _liveIds.Add(id);
            var diff = WorldEntityViewDiff.Compute(_snapshotIds, _liveIds);
            foreach (var id in diff.ToSpawn)
            {
                var spec = desiredById[id];
                var view = _factory.Create(id, spec.Kind, spec.PrefabKey);
                _views[id] = view;
                _prefabKeys[id] = spec.PrefabKey;
                view.ApplyState(spec.Position, spec.Rotation);
            }

            foreach (var id in diff.ToFollow)
            {
                var spec = desiredById[id];
                // Comparing against the stored key rather than the view lets a recycled id with a
                // new prefab be rebuilt instead of moved.
                if (!_prefabKeys[id].Equals(spec.PrefabKey))
                {
                    // Recycled id with a DIFFERENT visual identity: discard the old
                    // prefab instance and spawn the new prefab — never transform an old view in place.
                    _factory.Destroy(_views[id]);
                    _views[id] = _factory.Create(id, spec.Kind, spec.PrefabKey);
                    _prefabKeys[id] = spec.PrefabKey;
                }
                _views[id].ApplyState(spec.Position, spec.Rotation);
            }

            // Despawn runs last; its ids were never in the desired set, so the spawn and follow
            // passes above never touch them.
            foreach (var id in diff.ToDespawn)
            {
                _factory.Destroy(_views[id]);
                _views.Remove(id);
                _prefabKeys.Remove(id);
            }
        }

        public void Clear()
        {
            foreach (var view in _views.Values)
                _factory.Destroy(view);
            _views.Clear();
            _prefabKeys.Clear();
        }
    }

    /// <summary>Immutable non-owning target snapshot. Never contains a scene object reference or LiveView.</summary>
    public readonly struct WorldObjectSelectionSnapshot
    {
        public string WorldObjectKey { get; }
        public WorldObjectSelectionKind Kind { get; }
        public uint ViewEntityId { get; }
        public Vector2 PlanePosition { get; }
        /// <summary>
        /// A selection needs both a non-None kind and a non-empty key. The constructor turns a null
        /// key into "", so a null key never selects.
        /// </summary>
        public bool HasSelection => Kind != WorldObjectSelectionKind.None && !string.IsNullOrEmpty(WorldObjectKey);
        /// <summary>Freshness is metadata, not identity.</summary>
        public bool IsDistant { get; }
        /// <summary>Manual and soft selections have the same WorldObjectKey but different HUD semantics.</summary>
        public bool IsManual { get; }

        public WorldObjectSelectionSnapshot(string key, WorldObjectSelectionKind kind, uint viewEntityId,
            Vector2 position, bool isDistant = false, bool isManual = false)
        {
            WorldObjectKey = key ?? string.Empty;
            Kind = kind;
            ViewEntityId = viewEntityId;
            PlanePosition = position;
            IsDistant = isDistant;
            IsManual = isManual;
        }

        /// <summary>
        /// The distant and manual flags exclude each other; setting one clears the other.
        /// </summary>
        public WorldObjectSelectionSnapshot AsDistant() => new WorldObjectSelectionSnapshot(
            WorldObjectKey, Kind, ViewEntityId, PlanePosition, true, false);
        /// <summary>Explicit pick is not a derived nearby substitute.</summary>
        public WorldObjectSelectionSnapshot AsManual() => new WorldObjectSelectionSnapshot(
            WorldObjectKey, Kind, ViewEntityId, PlanePosition, false, true);
    }
}
