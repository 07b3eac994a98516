using System;

namespace ALRALOR.Shared.Smoothness
{
    /// <summary>
    /// Параметры одного прогона <see cref="SmoothnessAnalyzer"/> (ADR-002 §3.6).
    /// </summary>
    public sealed class SmoothnessAnalyzerOptions
    {
        /// <summary>Имя сценария; копируется в report.scenario.</summary>
        public String Scenario { get; set; } = String.Empty;

        /// <summary>Режим захвата; копируется в report.mode.</summary>
        public String Mode { get; set; } = "engine-synthetic";

        /// <summary>CSV reference-траектории; null или отсутствующий файл — метрика не считается.</summary>
        public String? ReferenceTrajectoryPath { get; set; }

        /// <summary>Порог max_frame_visual_jump_m, м; копируется в report.implementation.</summary>
        public Double MaxFrameVisualJumpThresholdM { get; set; } = 2.0;

        /// <summary>Окно detrend, с.</summary>
        public Double DetrendWindowSec { get; set; } = 2.0;
    }
}
