/*
 * Chooses how a ship body responds: current, acceleration, or off.
 */
namespace ALRALOR.Physics
{
public enum ShipBodyResponseMode
{
Current = 0,
Acceleration = 1,
Off = 2
}
}
