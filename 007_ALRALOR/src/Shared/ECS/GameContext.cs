/*
 * Builds the Entitas game context sized by GameComponentsLookup.TotalComponents, with creation
 * indices starting at 0, SafeAERC reference counting and new GameEntity instances.
 */
using Entitas;

namespace ALRALOR.Shared.ECS
{
	public sealed class GameContext : Context<GameEntity>
    {
        public GameContext()
            : base(
                GameComponentsLookup.TotalComponents,
                0,
                new ContextInfo(
                    "Game",
                    GameComponentsLookup.componentNames,
                    GameComponentsLookup.componentTypes
                ),
	            entity => SafeAERC.Create(),
	            () => new GameEntity()
	        )
        {
        }
    }
}
