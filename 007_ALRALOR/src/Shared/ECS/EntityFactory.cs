using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Builds a ship entity at rest: pose, velocity and momentum, dry mass with its footprint
    /// inertia, neutral control, flight assist on, the config and full hull health.
    /// </summary>
    public static class EntityFactory
    {
        /// <param name="playerId">Owning player; callers also name it clientId or networkId. A
        /// non-zero id adds PlayerOwned.</param>
        public static GameEntity CreateShip(GameContext context, ShipConfig config, Vector2 position,
            float rotation = 0f, int playerId = 0, int clientId = 0, int networkId = 0)
        {
            int ownerId = playerId != 0 ? playerId : (clientId != 0 ? clientId : networkId);
            float massKg = config.Hull.DryMass_t * 1000f;
            float inertiaKgm2 = ShipParamsBuilder.ComputeInertiaKgm2(massKg, config.Geometry.Length_m, config.Geometry.Width_m);

            var entity = context.CreateEntity();
            entity.AddTransform2D(position, rotation);
            entity.AddVelocity(Vector2.Zero, 0f);
            entity.AddMomentum(Vector2.Zero, 0f);
            entity.AddMass(massKg, inertiaKgm2);
            entity.AddControlState(0f, 0f, 0f, 0f);
            entity.AddFlightAssist(true);
            entity.AddShipConfig(config);
            entity.AddHealth(config.Hull.Hull_HP, config.Hull.Hull_HP);
            if (ownerId != 0) entity.AddPlayerOwned(ownerId);
            return entity;
        }
    }
}
