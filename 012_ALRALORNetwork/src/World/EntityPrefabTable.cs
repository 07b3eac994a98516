/*
 * Maps a remote entity to the Unity prefab used for its view. Resolve switches on the key's kind.
 * Cargo decorations look up decorationProfiles by visual profile and other ships look up shipHulls
 * by HullId, each falling back to a single prefab. ResolveAsteroid searches the asteroid list by
 * server type. Every list is scanned in order, and the first entry with a matching id and a
 * non-null prefab wins. Both lookups share one flag, so only the first missing prefab across all
 * kinds is logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.17.5 / bd U2-cfk: ScriptableObject-таблица соответствия вида удалённой сущности
    /// (<see cref="RemoteEntityKind"/>, а также HullId, visualProfile и asteroid_type) и
    /// Unity-префаба для инстанцирования view. Нет префаба — однократное предупреждение
    /// со ссылкой на ассет таблицы.
    /// </summary>
    [CreateAssetMenu(fileName = "EntityPrefabTable", menuName = "U2/World/Entity Prefab Table")]
    public sealed class EntityPrefabTable : ScriptableObject
    {
        /// <summary>
        /// Returned as-is for Station; leaving it empty makes Resolve return null and warn.
        /// </summary>
        [Header("Станция")]
        [Tooltip("Префаб модели станции (RemoteEntityKind.Station).")]
        [SerializeField] private GameObject stationPrefab;

        /// <summary>
        /// Returned as-is for AbandonedPlatform, with the same null-and-warn behaviour when empty.
        /// </summary>
        [Header("Разрушенная платформа")]
        [Tooltip("Префаб разрушенной платформы (RemoteEntityKind.AbandonedPlatform).")]
        [SerializeField] private GameObject abandonedPlatformPrefab;

        /// <summary>
        /// 0.26.6 / bd U2-4ms: реестр именованных профилей декораций.
        /// </summary>
        [Header("Профили декораций")]
        [Tooltip("Соответствие visualProfile → префаб для декораций (RemoteEntityKind.CargoDecoration). Нет совпадения → fallback на cargoDecorationPrefab (спринт «Ворота-2», bd U2-hzf8).")]
        [SerializeField] private List<VisualProfileEntry> decorationProfiles = new List<VisualProfileEntry>();

        /// <summary>
        /// 0.26.5 / bd U2-dym: префаб декорации-грузовика (RemoteEntityKind.CargoDecoration).
        /// </summary>
        [Header("Декорация-грузовик")]
        [Tooltip("Префаб статичной декорации-грузовика (RemoteEntityKind.CargoDecoration). Также fallback, если visualProfile декорации не найден в decorationProfiles.")]
        [SerializeField] private GameObject cargoDecorationPrefab;

        /// <summary>
        /// Used by Resolve for JumpGate and also read directly through JumpGatePrefab.
        /// </summary>
        [Header("Jump Gate")]
        [Tooltip("Префаб кольца-портала Jump Gate (RemoteEntityKind.JumpGate).")]
        [SerializeField] private GameObject jumpGatePrefab;

        /// <summary>
        /// Not used by Resolve or ResolveAsteroid; it is only handed out through GateHazePrefab.
        /// </summary>
        [Header("Дымка ворот")]
        [Tooltip("Префаб постоянной дымки парадной стороны ворот (FX_GateHaze). Навешивается рантайм-ом на jump-gate-view через GateHazeController (K1/U2-mtip). Если пусто — дымка не создаётся (контроллер даёт one-shot warning).")]
        [SerializeField] private GameObject gateHazePrefab;

        /// <summary>
        /// Like the haze prefab, this is only handed out through its property and plays no part in
        /// resolution.
        /// </summary>
        [Header("Пульс разрушенных ворот")]
        [Tooltip("Профиль оранжевого пульса аварии (U2-pja2t.15): тайминги цикла 200/150/200/1950 мс и HDR-цвет вспышки. Доставляется рантайм-ом на jump-gate-view через GateSemaphoreController.Configure — тем же путём, что префаб дымки. Если пусто — разрушенные ворота остаются тёмными (контроллер даёт one-shot warning).")]
        [SerializeField] private GateWreckedPulseProfile gateWreckedPulseProfile;

        [Header("Огни ворот на скорости")]
        [Tooltip("0.27.12: шейдер метки U2/SpeedTintExclusionMask — кольца с сигналом Ворот не перекрашиваются накладкой цвета мира на скорости (SpeedTintExclusionMask). Ссылка держит шейдер в сборке. Если пусто — огни на скорости перекрашиваются вместе с миром (one-shot warning).")]
        [SerializeField] private Shader speedTintExclusionShader;

        /// <summary>
        /// Read-only accessors keep the serialized references private to the inspector; they return
        /// null unchanged when a slot is unset.
        /// </summary>
        public GameObject GateHazePrefab => gateHazePrefab;
        public GateWreckedPulseProfile GateWreckedPulseProfile => gateWreckedPulseProfile;
        public Shader SpeedTintExclusionShader => speedTintExclusionShader;
        public GameObject JumpGatePrefab => jumpGatePrefab;

        /// <summary>
        /// Returned as-is for InactiveShip.
        /// </summary>
        [Header("Корабль-ориентир")]
        [Tooltip("Префаб неподвижного корабля-ориентира (RemoteEntityKind.InactiveShip).")]
        [SerializeField] private GameObject inactiveShipPrefab;

        /// <summary>
        /// 0.26.8 / bd U2-hqn: префабы корпусов кораблей по HullId.
        /// </summary>
        [Header("Корпуса кораблей")]
        [Tooltip("Соответствие HullId → префаб корпуса для OtherShip.")]
        [SerializeField] private List<ShipHullEntry> shipHulls = new List<ShipHullEntry>();

        /// <summary>
        /// Used for OtherShip when the key's HullId is empty, unmatched, or matched only by entries
        /// without a prefab.
        /// </summary>
        [Tooltip("Fallback-префаб корпуса, если HullId не найден в списке.")]
        [SerializeField] private GameObject shipHullFallbackPrefab;

        /// <summary>
        /// 0.26.8 / bd U2-hqn: префабы астероидов по серверному asteroid_type.
        /// </summary>
        [Header("Астероиды")]
        [Tooltip("Соответствие asteroid_type → префаб астероида.")]
        [SerializeField] private List<AsteroidEntry> asteroids = new List<AsteroidEntry>();

        /// <summary>
        /// Used by ResolveAsteroid when no entry with a prefab matches the type; an empty slot here
        /// leads to null and the warning.
        /// </summary>
        [Tooltip("Fallback-префаб астероида, если asteroid_type не найден.")]
        [SerializeField] private GameObject asteroidFallbackPrefab;

        /// <summary>
        /// Shared by WarnOnce and ResolveAsteroid and never cleared in this class, so one warning
        /// covers every later miss of either kind. As a private field without SerializeField, it is
        /// not stored in the asset.
        /// </summary>
        private bool _missingPrefabWarned;

        /// <summary>
        /// Inspector row for a decoration profile name. Duplicate names are allowed, and the first
        /// row that has a prefab wins.
        /// </summary>
        [Serializable]
        public struct VisualProfileEntry
        {
            [Tooltip("visualProfile декорации из серверного sector_config.")]
            public string VisualProfile;

            [Tooltip("Вендорный префаб модели декорации для этого visualProfile.")]
            public GameObject Prefab;
        }

        /// <summary>
        /// Inspector row for a hull. HullId is compared with string equality, so the match is exact
        /// and case-sensitive.
        /// </summary>
        [Serializable]
        public struct ShipHullEntry
        {
            [Tooltip("Идентификатор корпуса корабля из серверного конфига.")]
            public string HullId;

            [Tooltip("Вендорный префаб модели корпуса.")]
            public GameObject Prefab;
        }

        /// <summary>
        /// Inspector row for an asteroid type, matched by plain integer equality against the server
        /// value.
        /// </summary>
        [Serializable]
        public struct AsteroidEntry
        {
            [Tooltip("Серверный asteroid_type (0/1/2).")]
            public int AsteroidType;

            [Tooltip("Вендорный префаб модели астероида.")]
            public GameObject Prefab;
        }

        /// <summary>
        /// Префаб-модель сущности или null, если префаба нет (в том числе для
        /// <see cref="RemoteEntityKind.Unknown"/>).
        /// </summary>
        public GameObject Resolve(EntityPrefabKey key)
        {
            var prefab = ResolveInternal(key);
            // Any null result triggers the one-time warning before returning, including Unknown
            // and an unassigned slot.
            if (prefab == null) WarnOnce(key);
            return prefab;
        }

        private GameObject ResolveInternal(EntityPrefabKey key)
        {
            switch (key.Kind)
            {
                case RemoteEntityKind.Station:
                    return stationPrefab;
                case RemoteEntityKind.AbandonedPlatform:
                    return abandonedPlatformPrefab;
                case RemoteEntityKind.CargoDecoration:
                    // Именованный visualProfile декорации выигрывает, если найден в реестре.
                    if (!string.IsNullOrEmpty(key.VisualProfile))
                    {
                        // Rows whose prefab is null are skipped rather than ending the search. For
                        // example, rows {"tanker", null} and {"tanker", P} resolve "tanker" to P.
                        for (var i = 0; i < decorationProfiles.Count; i++)
                        {
                            if (decorationProfiles[i].VisualProfile == key.VisualProfile && decorationProfiles[i].Prefab != null)
                                return decorationProfiles[i].Prefab;
                        }
                    }
                    // Reached for an empty profile, no matching row, or only rows without a
                    // prefab; it may itself be null.
                    return cargoDecorationPrefab;
                case RemoteEntityKind.JumpGate:
                    return jumpGatePrefab;
                case RemoteEntityKind.InactiveShip:
                    return inactiveShipPrefab;
                case RemoteEntityKind.OtherShip:
                    if (!string.IsNullOrEmpty(key.HullId))
                    {
                        // Same first-row-with-prefab rule as the decoration profiles, keyed by
                        // HullId.
                        for (var i = 0; i < shipHulls.Count; i++)
                        {
                            if (shipHulls[i].HullId == key.HullId && shipHulls[i].Prefab != null)
                                return shipHulls[i].Prefab;
                        }
                    }
                    return shipHullFallbackPrefab;
                // Unknown and any kind not listed above resolve to null, so Resolve warns for
                // them.
                case RemoteEntityKind.Unknown:
                default:
                    return null;
            }
        }

        /// <summary>
        /// 0.16.9 / bd U2-9hpe: префаб модели астероида по пришедшему с сервера <c>asteroid_type</c>.
        /// Неизвестный тип/без префаба → fallback; нет ни префаба, ни fallback → null и однократный
        /// WARNING.
        /// </summary>
        public GameObject ResolveAsteroid(int asteroidType)
        {
            // Example: asteroidType 1 with rows {1, null} and {1, A} returns A; with no usable row
            // the fallback is tried.
            for (var i = 0; i < asteroids.Count; i++)
            {
                if (asteroids[i].AsteroidType == asteroidType && asteroids[i].Prefab != null)
                    return asteroids[i].Prefab;
            }
            if (asteroidFallbackPrefab != null)
                return asteroidFallbackPrefab;
            // Logs here rather than through WarnOnce so the message names the asteroid type, while
            // still sharing the same suppression flag.
            if (!_missingPrefabWarned)
            {
                _missingPrefabWarned = true;
                Debug.LogWarning($"[EntityPrefabTable] нет префаба для астероида " +
                    $"asteroid_type={asteroidType} и не задан fallback. " +
                    $"Дальнейшие случаи в этой сессии подавлены.", this);
            }
            return null;
        }

        private void WarnOnce(EntityPrefabKey key)
        {
            // After the first warning from either path, later misses return null silently.
            if (_missingPrefabWarned) return;
            _missingPrefabWarned = true;
            // Предупреждение со ссылкой на ассет таблицы.
            Debug.LogWarning($"[EntityPrefabTable] нет префаба для сущности kind={key.Kind} " +
                $"(hullId='{key.HullId}'). View не создаётся. " +
                $"Дальнейшие случаи в этой сессии подавлены.", this);
        }
    }
}
