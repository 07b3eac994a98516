/*
 * Uses the server value when it is positive; zero, negative or NaN returns the fallback.
 */
namespace ALRALOR.Network.Docking
{
    public static class DockingThresholdResolver
    {
        public static float Resolve(float serverValue, float devFallback)
        {
            return serverValue > 0f ? serverValue : devFallback;
        }
    }
}
