/*
 * Declares the shared vocabulary of the input code: enums for device, hint, steering, yaw, touch
 * ownership, layout and pointer-lock states, two interfaces that return one flight or touch frame
 * per call, and a serializable host-to-layout pair. Nothing here holds state.
 */
using System;
using UnityEngine;

namespace ALRALOR.Input
{
    public enum ForcedDeviceMode { Auto, Pc, Touch }
    public enum SteeringSource { None, Mouse, Keyboard, Touch }
    public enum SteeringReleaseAction { None, ReleaseToSpring, ResetImmediate }
    public enum TouchOwner { None, MoveStick, YawStrip, Brake, Fa, Action, Interface, Camera, Swap }
    // TouchContactPhase is built from TouchContact.cs (same order as UnityEngine.TouchPhase).
    public enum TouchSide { Left, Right }
    public enum TouchAnchorMode { UnderFinger, Fixed }
    public enum TouchStickShape { Circle, Square }
    public enum TouchButtonKind { Hold, Tap }
    public enum YawOwner { None, Keyboard, Touch }
    public enum InputDeviceMode { Pc, Touch }
    public enum InputHintMode { Keys, Touch }
    public enum FaDisplayState { On, Off, Pending, Err }
    [Flags]
    enum SourceMask { None = 0, Mouse = 1, Keyboard = 2, Touch = 4, All = 7 }
    public interface IFlightInputDriver
    {
        FlightInputSample Read();
    }
    public interface ITouchFlightSource
    {
        TouchFlightFrame ReadTouch();
    }
    [Serializable]
    public struct TouchHostLayout { public string host; public string layoutId; }
    /// <summary>
    /// TouchLayoutValidator reports every kind except TcA as not implemented in slice 1.
    /// </summary>
    public enum TouchLayoutKind { TcA, TcB, TcC }
    public enum CursorLockWrite { Keep, Request, Release }

    public enum PointerLockState { Unlocked, Locked, CooldownReacquire }
    public enum PointerLockEvent { UserGesture, Escape, FocusLoss, CooldownElapsed, TouchSwitch }
}
