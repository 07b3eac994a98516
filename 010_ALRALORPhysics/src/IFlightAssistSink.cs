/*
 * Lets a receiver be told to turn flight assist on or off.
 */
namespace ALRALOR.Physics
{
public interface IFlightAssistSink
{
void SetFlightAssist(bool faOn);
}
}
