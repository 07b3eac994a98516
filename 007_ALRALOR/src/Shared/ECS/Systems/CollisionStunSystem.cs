/*
 * Each tick subtracts the fixed deltaTime from every stun timer, removing the component once the
 * timer reaches zero or less, and otherwise replacing it with the shorter time and the unchanged
 * collision energy.
 */
using Entitas;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>Counts down collision stun and removes it once it runs out.</summary>
    public class CollisionStunSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly float _deltaTime;

        public CollisionStunSystem(GameContext context, float deltaTime)
        {
            _context = context;
            _deltaTime = deltaTime;
        }

        public void Execute()
        {
            foreach (var entity in _context.GetEntities(GameMatcher.CollisionStun))
            {
                // With 0.05 s left and dt 0.02, the timer goes to 0.03, then 0.01, then -0.01, at
                // which point the stun is removed.
                float timeLeft = entity.collisionStun.TimeLeft_s - _deltaTime;
                if (timeLeft <= 0f)
                    entity.RemoveCollisionStun();
                else
                    entity.ReplaceCollisionStun(timeLeft, entity.collisionStun.CollisionEnergy_J);
            }
        }
    }
}
