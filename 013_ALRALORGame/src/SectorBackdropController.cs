/*
 * Shows or hides the gas-giant planet body in the world according to the current sector, resolving
 * the body once through the GasGiantSky rig and caching it. On enable and on each
 * sector-established event the body follows the sector map; a session reset treats the sector as
 * 0, which hides it. ApplyLatchedBackdrop lets a transition show the destination's visibility, and
 * RestoreLatchedBackdrop puts back the visibility seen before the first latch call. A new sector
 * or a session reset drops the latch without restoring it.
 */
using ALRALOR.Network;
using UnityEngine;

namespace ALRALOR.Game
{
    public static class SectorBackdropMap
    {
        public const int GasGiantSectorId = 1;

        public static bool HasGasGiantBackdrop(int sectorId)
        {
            return sectorId == GasGiantSectorId;
        }

        public static bool ShowsGasGiantRigInWorld(int sectorId)
        {
            return sectorId == GasGiantSectorId;
        }

        /// <summary>
        /// Every sector id has a sun backdrop.
        /// </summary>
        public static bool HasSunBackdrop(int sectorId)
        {
            return true;
        }
    }

    [DisallowMultipleComponent]
    public sealed class SectorBackdropController : MonoBehaviour
    {
        [Tooltip("Сетевой bootstrap — источник событий установки сектора и текущего sector_id. "
               + "Если null — Awake ищет в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;

        [Tooltip("Риг планеты (GasGiant_SkyRig) — через него резолвится тело "
               + "MVP0_Background_Planet (общий источник с рендером задника). Если null — Awake "
               + "ищет GasGiantSky в сцене.")]
        [SerializeField] private GasGiantSky gasGiantRig;

        /// <summary>
        /// Set once subscribed, so repeated OnEnable calls, including the one from
        /// Internal_WireForTests, never add handlers twice.
        /// </summary>
        private bool wired;

        // Кэш тела — резолв транспорта рига один раз, дальше локальные ссылки.
        private GameObject cachedBody;

        private bool latchedSourceShow;
        private bool latchActive;

        private void Awake()
        {
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (gasGiantRig == null)
                gasGiantRig = FindFirstObjectByType<GasGiantSky>();
        }

        private void OnEnable()
        {
            if (!wired && networkBootstrap != null)
            {
                networkBootstrap.SectorEstablished += OnSectorEstablished;
                networkBootstrap.SessionReset += OnSessionReset;
                wired = true;
            }
            // With no bootstrap the sector counts as 0, so the body is hidden.
            int sectorId = networkBootstrap != null ? networkBootstrap.CurrentSectorId : 0;
            ApplyForSector(sectorId);
        }

        private void OnDisable()
        {
            if (!wired || networkBootstrap == null)
                return;
            networkBootstrap.SectorEstablished -= OnSectorEstablished;
            networkBootstrap.SessionReset -= OnSessionReset;
            wired = false;
        }

        public void ApplyLatchedBackdrop(int destSectorId)
        {
            GameObject body = ResolveBody();
            if (body == null)
                return;
            // Only the first latch call records the source visibility. For example, starting
            // visible, latch(0) hides, latch(1) shows, and restore shows again.
            if (!latchActive)
            {
                latchedSourceShow = body.activeSelf;
                latchActive = true;
            }
            bool destShow = SectorBackdropMap.ShowsGasGiantRigInWorld(destSectorId);
            if (body.activeSelf != destShow)
                body.SetActive(destShow);
            // The rig processes the planet right away only when the body is being shown.
            if (destShow && gasGiantRig != null)
                gasGiantRig.EnsurePlanetProcessedNow();
        }

        public void RestoreLatchedBackdrop()
        {
            if (!latchActive)
                return;
            bool sourceShow = latchedSourceShow;
            // The latch is cleared before the lookup, so a missing body still ends it.
            latchActive = false;
            GameObject body = ResolveBody();
            if (body == null)
                return;
            if (body.activeSelf != sourceShow)
                body.SetActive(sourceShow);
            if (sourceShow && gasGiantRig != null)
                gasGiantRig.EnsurePlanetProcessedNow();
        }

        private void OnSectorEstablished(int sectorId)
        {
            // A new sector replaces any pending latch without restoring the earlier visibility.
            latchActive = false;
            ApplyForSector(sectorId);
        }

        private void OnSessionReset()
        {
            latchActive = false;
            ApplyForSector(0);
        }

        private void ApplyForSector(int sectorId)
        {
            GameObject body = ResolveBody();
            if (body == null)
                return;
            bool show = SectorBackdropMap.ShowsGasGiantRigInWorld(sectorId);
            if (body.activeSelf != show)
                body.SetActive(show);
        }

        private GameObject ResolveBody()
        {
            // Unity's null check also fails for a destroyed object, so a destroyed body is looked
            // up again; a null lookup is not cached and is retried on the next call.
            if (cachedBody != null)
                return cachedBody;
            if (gasGiantRig == null)
                return null;
            Transform bodyTransform = gasGiantRig.ResolveBodyTransform();
            if (bodyTransform != null)
                cachedBody = bodyTransform.gameObject;
            return cachedBody;
        }

        internal void Internal_SetBodyForTests(GameObject body) => cachedBody = body;

        internal void Internal_SetRigForTests(GasGiantSky rig) => gasGiantRig = rig;

        internal void Internal_WireForTests(NetworkBootstrap nb)
        {
            networkBootstrap = nb;
            OnEnable();
        }

        internal void Internal_OnSectorEstablishedForTests(int sectorId) =>
            OnSectorEstablished(sectorId);

        internal void Internal_OnSessionResetForTests() => OnSessionReset();

        internal void Internal_ApplyForSectorForTests(int sectorId) => ApplyForSector(sectorId);

        internal bool Internal_HasLatchBackdropForTests => latchActive;
    }
}
