namespace ALRALOR.Physics
{
    /// <summary>
    /// The pilot's raw intent this frame (before flight assist): thrust, strafe, yaw and the FA
    /// toggle. Read by engine audio, engine glow and player effects.
    /// </summary>
    public readonly struct PilotIntentSnapshot
    {
        public PilotIntentSnapshot(float thrust, float strafeX, float strafeY, float yaw, bool flightAssist)
        {
            Thrust = thrust;
            StrafeX = strafeX;
            StrafeY = strafeY;
            Yaw = yaw;
            FlightAssist = flightAssist;
        }

        public float Thrust { get; }
        public float StrafeX { get; }
        public float StrafeY { get; }
        public float Yaw { get; }
        public bool FlightAssist { get; }
    }
}
