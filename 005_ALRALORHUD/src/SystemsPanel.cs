using System;
using System.Collections.Generic;
using TMPro;
using ALRALOR.Network;
using ALRALOR.Shared.SectorTypes;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Panel 3: Systems status. Retired legacy renderer: it disables itself on Awake
    /// and when an F2 module source is set.
    ///
    /// Legacy bridge: ApplyAll() clears the status text of the old rows.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SystemsPanel : MonoBehaviour
    {
        [Serializable]
        public sealed class SystemRow
        {
            public TMP_Text statusText = null!;
            public SystemStatus status;
        }

        [SerializeField] private SystemRow[] rows = Array.Empty<SystemRow>();

        /// <summary>
        /// This is always false: no F2 source is kept, even after SetF2ModuleSource.
        /// </summary>
        public bool HasF2Source => false;

        public IReadOnlyList<string> VisibleModuleIds
            => Array.Empty<string>();

        public string? MoreLabel => null;

        /// <summary>
        /// Deactivating the GameObject also hides its child rows, not just this script.
        /// </summary>
        public void RetireRenderer()
        {
            enabled = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Retiring here means Update-style work never runs for this component in a scene.
        /// </summary>
        private void Awake()
        {
            // Bootstrap may keep this legacy scene component around, but it is not a
            // renderer anymore. F2ShipModuleSource owns HP/cooldown/restart display.
            RetireRenderer();
        }

        /// <summary>
        /// Legacy bridge kept for old tests and non-F2 contexts.
        /// Clears the status text of every row.
        /// </summary>
        public void ApplyAll()
        {
            // Null entries and rows without a text reference are skipped, so a partly wired array
            // does not throw.
            foreach (var r in rows)
            {
                if (r?.statusText != null)
                    r.statusText.text = "";
            }
        }

        /// <summary>
        /// Both arguments are ignored; setting a source only hides the panel again.
        /// </summary>
        public void SetF2ModuleSource(IF2ModulePanelSource? source, IF2RestartIntentSink? sink)
        {
            RetireRenderer();
        }

        public void RefreshF2Rows(float timeSeconds)
        {
        }

        /// <summary>
        /// This always returns false, so callers see every restart request as not handled.
        /// </summary>
        public bool PressRestart(string moduleId)
        {
            return false;
        }
    }
}
