using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    /// <summary>Тот же контракт ядра, но заявленный как пошаговый браузер.</summary>
    sealed class FakeWebGlSkyBuildBackend :
        FakeSkyBuildBackend, ISkyInitialEntryBurstBackend
    {
    }
}
