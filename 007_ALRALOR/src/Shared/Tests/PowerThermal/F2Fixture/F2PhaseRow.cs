using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    /// <summary>Строка профиля фаз: время на шаг в мкс и объём.</summary>
    public sealed class F2PhaseRow { public string Name; public double MeanUs; public double Kb; }
}
