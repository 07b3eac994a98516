using System;

namespace ALRALOR.HUD;

/// <summary>Чистая математика FPS-счётчика (ALRALOR-cb6uo). Чистая функция — тестируется без Unity.</summary>
public static class FpsCalc
{
    /// <summary>Целое число FPS за окно: кадров <paramref name="frameCount"/> за
    /// <paramref name="elapsedSeconds"/> секунд = кадров/сек, округлённое к ближайшему целому
    /// (MidpointRounding.AwayFromZero).
    ///
    /// Если <paramref name="elapsedSeconds"/> не больше 0 (или NaN), возвращает 0.</summary>
    public static int ComputeFps(int frameCount, float elapsedSeconds)
    {
        // The negated comparison also sends NaN to 0, which a plain <= check would let through.
        if (!(elapsedSeconds > 0f)) return 0;
        var value = frameCount / (double)elapsedSeconds;
        // E.g. 30 frames in 0.5 s gives 60; 61 frames in 0.5 s gives 122.
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }
}
