/*
 * Each Read polls the keyboard/mouse driver first and the touch source second, then merges the two
 * through FlightInputCombination.Combine; nothing is kept between calls.
 */
using System;

namespace ALRALOR.Input
{
    /// <summary>
    /// Combines a keyboard/mouse driver with a touch source without UI/Unity coupling.
    /// </summary>
    public sealed class CompositeFlightInputDriver : IFlightInputDriver
    {
        private readonly IFlightInputDriver keyboardAndMouse;
        private readonly ITouchFlightSource touch;

        public CompositeFlightInputDriver(IFlightInputDriver keyboardAndMouse, ITouchFlightSource touch)
        {
            // Both sources are required here, so Read calls them without null checks.
            this.keyboardAndMouse = keyboardAndMouse ?? throw new ArgumentNullException(nameof(keyboardAndMouse));
            this.touch = touch ?? throw new ArgumentNullException(nameof(touch));
        }

        public FlightInputSample Read()
        {
            FlightInputSample km = keyboardAndMouse.Read();
            TouchFlightFrame tf = touch.ReadTouch();
            return FlightInputCombination.Combine(km, tf);
        }
    }
}
