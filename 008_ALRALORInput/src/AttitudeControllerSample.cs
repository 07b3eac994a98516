namespace ALRALOR.Input
{
    /// <summary>
    /// One steering telemetry row of AttitudeController: the aim, its error against the heading,
    /// the ship's turn rate, the yaw input sent and whether the edge push was active.
    /// </summary>
    public readonly struct AttitudeControllerSample
    {
        public AttitudeControllerSample(float aimYawRad, float errorRad, float angularVelocityRadPerSec,
            float yawInput, bool edgeActive)
        {
            AimYawRad = aimYawRad;
            ErrorRad = errorRad;
            AngularVelocityRadPerSec = angularVelocityRadPerSec;
            YawInput = yawInput;
            EdgeActive = edgeActive;
        }

        public float AimYawRad { get; }
        public float ErrorRad { get; }
        public float AngularVelocityRadPerSec { get; }
        public float YawInput { get; }
        public bool EdgeActive { get; }
    }
}
