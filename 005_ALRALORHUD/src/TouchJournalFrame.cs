/*
 * A plain value record of one touch-flight journal frame: input device and hints, touch axes,
 * flight-assist intent beside the shown FA state, docking context, and the screen rectangles of
 * tap targets.
 */
using ALRALOR.Input;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>Один кадр журнала сенсорного полёта (<see cref="TouchFlightJournal.FrameJson"/>).</summary>
    public struct TouchJournalFrame
    {
        public InputDeviceMode Device;
        public InputHintMode Hints;
        public float Thrust, StrafeX, StrafeY, Yaw;
        public string YawKind;
        public bool Brake;
        public string Action;
        public bool FaIntent;
        public FaVisual FaShown;
        public bool Organs;
        public string[] HudKeys;
        public float Speed, Station;
        public bool DockZone;
        /// <summary>Screen fractions (see <see cref="TouchFlightJournal.ScreenFractions"/>); null when absent.</summary>
        public Rect? ActionRect, AssistRect;
        /// <summary>
        /// Each tap target's name with its rectangle in screen fractions.
        /// </summary>
        public (string Label, Rect Rect)[] TapRects;
    }
}
