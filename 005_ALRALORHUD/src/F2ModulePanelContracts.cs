using System;
using System.Collections.Generic;

namespace ALRALOR.HUD
{
    /// <summary>Источник строк F2-модулей для панели систем.</summary>
    public interface IF2ModulePanelSource
    {
        IReadOnlyList<F2ModulePanelRow> Rows { get; }
        bool Ready { get; }
        /// <summary>Растёт с каждым пришедшим результатом перезапуска.</summary>
        int ResultRevision { get; }
    }

    /// <summary>Приёмник намерения перезапустить модуль.</summary>
    public interface IF2RestartIntentSink
    {
        void RequestRestart(string moduleId);
    }

    /// <summary>Источник состояния активного радара (сенсор корабля).</summary>
    public interface IRadarPresentationSource
    {
        RadarPresentationState State { get; }
        event Action Changed;
        bool TryPulse();
        bool TrySetEnabled(bool enabled);
    }
}
