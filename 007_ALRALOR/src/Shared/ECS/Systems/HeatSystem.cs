/*
 * Holds the game context as an execute system, but its Execute does nothing, so running it changes
 * no entity.
 */
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Heat;
using ALRALOR.Shared.Combat;

namespace ALRALOR.Shared.ECS.Systems
{
    public class HeatSystem : IExecuteSystem
    {
        private readonly GameContext _context;

        public HeatSystem(GameContext context)
        {
            _context = context;
        }

        public void Execute()
        {
        }
    }
}
