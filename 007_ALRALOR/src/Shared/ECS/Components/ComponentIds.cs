namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>
    /// Component indices for matchers, the same as GameComponentsLookup. IsDestructed and RideTop have no
    /// component of their own: IsDestructed is the stationary tag and RideTop the docking lock, the two
    /// states the flight systems must leave alone.
    /// </summary>
    public static class ComponentIds
    {
        public const int Transform2D = GameComponentsLookup.Transform2D;
        public const int Velocity = GameComponentsLookup.Velocity;
        public const int Momentum = GameComponentsLookup.Momentum;
        public const int Mass = GameComponentsLookup.Mass;
        public const int ControlState = GameComponentsLookup.ControlState;
        public const int FlightAssist = GameComponentsLookup.FlightAssist;
        public const int ShipConfig = GameComponentsLookup.ShipConfig;
        public const int Health = GameComponentsLookup.Health;
        public const int PowerThermalRuntime = GameComponentsLookup.PowerThermalRuntime;
        public const int IsDestructed = GameComponentsLookup.StationaryEntity;
        public const int RideTop = GameComponentsLookup.DockingLock;
    }
}
