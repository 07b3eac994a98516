namespace ALRALOR.Network.Signals
{
    using UnityEngine;

    /// The brake-prompt lifecycle's single tuning value (plan 0.27.8): the
    /// rounds 3–4 client fakes. Its default was measured against
    /// gameplay.vslice.default.json (constants.movement.dock_speed_limit = 60
    /// m/s, constants.station_model.comm_radius = 8500 m):
    ///   - the qualifying brake window is 59–71 m/s wide over 14000 m – inf,
    ///     so a 200 m/s new-approach floor opens fresh approaches from ≥ 25 000
    ///     m and blocks the 6000–8000 m round-3 circle re-runs;
    ///   - a 2000 m retreat span both closes the 8500→8600 m round-4/5 blip
    ///     (Δ 99 m) and survives the circling precondition (≥ 2610 m at the
    ///     14000 m entry), and closes a deliberate 8500→9000 m pull-away (left
    ///     the zone). Pursuit reconnection is out of scope: at 14000 m →
    ///     >11 m/s accruement 4:22+, a brake window elapses first and reopens.
    /// Read from the resource folder when one is wired (optional); otherwise
    /// the serialized field defaults apply — no resource file is added.
    [CreateAssetMenu(
        fileName = ResourceName,
        menuName = "U2/Audio/Brake Approach Config",
        order = 1)]
    public sealed class BrakeApproachConfig : ScriptableObject
    {
        /// Resources.Load key: "Resources/BrakeApproachConfig".
        public const string ResourceName = "BrakeApproachConfig";

        [Tooltip("Подлёт закрыт, если до входа в зону связи расстояние до станции выросло больше, чем на столько метров от наименьшего с открытия: разворот прочь — новый подлёт, манёвр и снос — нет. План 0.27.8: 2000.")]
        [SerializeField] private float retreatCloseDistanceM = 2000f;

        public float RetreatCloseDistanceM { get { return this.retreatCloseDistanceM; } }

        public static BrakeApproachConfig LoadFromResources()
        {
            // Returns null when no asset is in Resources. The caller must then use its own default
            // of 2000 m.
            return Resources.Load<BrakeApproachConfig>(ResourceName);
        }

        private void OnValidate()
        {
            // Negative spans clamp to 0 in the editor. In Observe, 0 disables the retreat close
            // entirely.
            if (this.retreatCloseDistanceM < 0f)
            {
                this.retreatCloseDistanceM = 0f;
            }
        }
    }
}
