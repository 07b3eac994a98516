using ALRALOR.Input;
using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Paints the touch flight controls on the flight HUD: the TouchFlightDriver's core and layout
    /// through a TouchFlightView while the device mode is Touch, the FA key in the state the pilot
    /// confirmed. The driver gets this canvas's scale, so touches and painted zones share one canvas.
    /// Added by Hud22Controller on the flight-HUD root.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TouchFlightHud : MonoBehaviour
    {
        [SerializeField] private int sortingOrder = 90;

        private TouchFlightDriver driver;
        private PilotInputController pilot;
        private TouchFlightView view;

        private void LateUpdate()
        {
            if (driver == null) driver = FindFirstObjectByType<TouchFlightDriver>();
            if (driver == null || driver.Core == null) return;
            if (view == null) view = new TouchFlightView(transform, Resources.Load<HudPalette>("HudPalette"), sortingOrder);
            driver.CanvasScale = view.ScaleFactor;
            if (TouchInputHub.DeviceMode != InputDeviceMode.Touch) { view.HideFlight(); return; }
            if (pilot == null) pilot = FindFirstObjectByType<PilotInputController>();
            // Flight organs take no touches while the game menu or a station screen owns input.
            driver.FlightOrgansEnabled = pilot == null || !pilot.OverlayOwnsInput;
            FaVisual fa = FaIndicatorState.ResolveForMode(true, false, false,
                pilot != null ? pilot.CurrentFaDisplay : FaDisplayState.Pending);
            view.Render(driver.Core, driver.Layout, driver.FlightOrgansEnabled, false, false, string.Empty, fa);
        }
    }
}
