using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// The orange double pulse of a wrecked gate: flash, gap, flash, then dark to the end of the
    /// cycle (200/150/200/1950 ms), and the HDR flash colour. Read by GateFaultPulseModel.IsFlashOn.
    /// </summary>
    [CreateAssetMenu(fileName = "GateWreckedPulseProfile", menuName = "U2/World/Gate Wrecked Pulse Profile")]
    public sealed class GateWreckedPulseProfile : ScriptableObject
    {
        [SerializeField] private float flash1S = 0.2f;
        [SerializeField] private float gapS = 0.15f;
        [SerializeField] private float flash2S = 0.2f;
        [SerializeField] private float cycleS = 2.5f;
        [ColorUsage(true, true)]
        [SerializeField] private Color flashColor = new Color(4f, 1.6f, 0.2f, 1f);

        public float Flash1S => flash1S;
        public float GapS => gapS;
        public float Flash2S => flash2S;
        public float CycleS => cycleS;
        public Color FlashColor => flashColor;

        public bool IsFlashOn(double elapsedSeconds)
            => GateFaultPulseModel.IsFlashOn(elapsedSeconds, flash1S, gapS, flash2S, cycleS);
    }
}
