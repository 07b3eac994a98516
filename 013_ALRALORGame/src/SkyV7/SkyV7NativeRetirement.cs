/*
 * Keeps native sky backends alive across scene loads on a hidden GameObject until their GPU cells
 * are gone. The first Track during play creates the object, and each Update pumps every tracked
 * backend. A backend is dropped, and its completion callback run, once it has no Cell resources,
 * its launch cleanup is complete and calibration retirement is idle; the object destroys itself
 * when none remain.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7NativeRetirement : MonoBehaviour
    {
        static SkyV7NativeRetirement instance;
        readonly List<SkyV7NativeBackendAdapter> owners = new();
        readonly Dictionary<SkyV7NativeBackendAdapter, Action> completions = new();

        public static void Track(ISkyBuildBackend backend, Action completed = null)
        {
            // Non-native backends and calls made outside play mode are ignored, and their
            // completion callback is never run.
            if (backend is not SkyV7NativeBackendAdapter native || !Application.isPlaying) return;
            if (instance == null)
            {
                var owner = new GameObject("SkyV7 GPU retirement");
                DontDestroyOnLoad(owner);
                instance = owner.AddComponent<SkyV7NativeRetirement>();
            }
            if (!instance.owners.Contains(native)) instance.owners.Add(native);
            // A later Track with a callback replaces the stored one; a null callback keeps any
            // earlier one.
            if (completed != null) instance.completions[native] = completed;
        }

        void Update()
        {
            for (var i = owners.Count - 1; i >= 0; i--)
            {
                owners[i].Pump();
                if (owners[i].Tally(SkyResourceKind.Cell).Count == 0 &&
                    owners[i].LaunchCleanupComplete && !SkyV7CalibrationRetirement.Pending)
                {
                    if (completions.TryGetValue(owners[i], out var completed))
                    {
                        // The callback is removed before it is invoked, so it runs at most once
                        // per tracked backend.
                        completions.Remove(owners[i]);
                        completed();
                    }
                    owners.RemoveAt(i);
                }
            }
            // Clearing instance before destruction makes the next Track create a fresh retirement
            // object.
            if (owners.Count == 0) { instance = null; Destroy(gameObject); }
        }
    }
}
