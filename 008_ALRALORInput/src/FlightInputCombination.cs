namespace ALRALOR.Input
{
    /// <summary>
    /// Pure float math for combining a per-frame keyboard/mouse sample with a
    /// <see cref="TouchFlightFrame"/>. Keyboard/mouse drivers know nothing about touch.
    /// </summary>
    public static class FlightInputCombination
    {
        /// <summary>
        /// Combines keyboard/mouse + touch without mutating the keyboard sample.
        /// KeyboardYawAxis is the keyboard contribution only; YawInput is the post-combination output.
        /// </summary>
        public static FlightInputSample Combine(in FlightInputSample keyboardAndMouse, in TouchFlightFrame touch)
        {
            // Non-finite touch axes count as zero, so one bad touch value cannot poison the sum.
            float tt = Finite(touch.Thrust) ? touch.Thrust : 0f;
            float ts = Finite(touch.StrafeX) ? touch.StrafeX : 0f;
            // Touch yaw replaces rather than adds; keyboard yaw travels separately in
            // KeyboardYawAxis.
            float ty = Finite(touch.YawFraction) ? Clamp(touch.YawFraction) : 0f;
            // Sums are clamped to [-1, 1], so keyboard 1 plus touch 0.5 thrust gives 1.
            return new FlightInputSample(
                thrust: Clamp(keyboardAndMouse.Thrust + tt),
                strafeX: Clamp(keyboardAndMouse.StrafeX + ts),
                brake: keyboardAndMouse.Brake || touch.BrakeHeld,
                mouseDeltaXPx: keyboardAndMouse.MouseDeltaXPx,
                keyboardYawAxis: keyboardAndMouse.KeyboardYawAxis,
                touchYawFraction: ty,
                touchYawHeld: touch.YawHeld,
                touchBrake: touch.BrakeHeld);
        }

        private static float Clamp(float v)
        {
            if (v < -1f) return -1f;
            return v > 1f ? 1f : v;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
