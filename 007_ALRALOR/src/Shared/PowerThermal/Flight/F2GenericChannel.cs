namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// The four propulsion channels in schedule and readout order (F2FlightSchedule.Forward …
/// Yaw): forward, reverse, lateral, yaw.
/// </summary>
public enum F2GenericChannel
{
    PowerForward = F2FlightSchedule.Forward,
    PowerReverse = F2FlightSchedule.Reverse,
    PowerLateral = F2FlightSchedule.Lateral,
    PowerYaw = F2FlightSchedule.Yaw,
}
