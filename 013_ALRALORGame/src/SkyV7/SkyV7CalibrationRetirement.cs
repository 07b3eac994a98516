/*
 * Holds calibration backends in a static retirement queue. During play, while work remains, a
 * persistent GameObject pumps that queue every frame from Update. Track pumps once at once and
 * creates the object only if work is still pending and not faulted. The object destroys itself
 * once the queue drains or faults.
 */
using UnityEngine;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>Detached calibration GPU ownership; release waits for completion.</summary>
    public sealed class SkyV7CalibrationRetirement : MonoBehaviour {
        private static readonly SkyV7CalibrationRetirementQueue queue=new SkyV7CalibrationRetirementQueue();
        private static SkyV7CalibrationRetirement instance;
        public static bool Pending{get{return queue.Pending;}}
        public static bool Faulted{get{return queue.Faulted;}}
        public static void Track(SkyV7UnityBackend backend){
            queue.Track(backend);queue.Pump();
            if(!queue.Pending||queue.Faulted||instance!=null||!Application.isPlaying){return;}
            GameObject owner=new GameObject("SkyV7 calibration retirement");
            DontDestroyOnLoad(owner);instance=owner.AddComponent<SkyV7CalibrationRetirement>();
        }
        public static void Pump(){queue.Pump();}
        private void Update(){Pump();if(!Pending||Faulted){instance=null;Destroy(gameObject);}}
    }
}
