/*
 * Default body mass (10000) and moment of inertia for prediction physics.
 */
namespace ALRALOR.Physics.Prediction
{
public static class PredictionPhysicsDefaults
{
public const float MassKg = 10000f;
public const float InertiaKgm2 = 1000000f;
}
}
