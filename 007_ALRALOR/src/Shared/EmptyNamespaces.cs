// Namespaces that files name in `using` lines but that hold no type (any more); declared empty so those lines compile.
namespace ALRALOR.Shared.Agents { }
namespace ALRALOR.Shared.Combat { }
namespace ALRALOR.Shared.Heat { }
namespace ALRALOR.Shared.Configs { }
namespace ALRALOR.Shared.Content { }
namespace ALRALOR.Shared.Simulation { }
namespace ALRALOR.Shared.PowerThermal.Governor { }
namespace ALRALOR.Shared.Helpers { }
