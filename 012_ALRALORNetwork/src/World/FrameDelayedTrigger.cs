namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.31.12: задержка срабатывания на N кадров с детерминированным tick — чистая логика
    /// для EditMode.
    /// </summary>
    public sealed class FrameDelayedTrigger
    {
        private int remainingFrames;

        /// <summary>Запланировано срабатывание, момент ещё не настал.</summary>
        public bool IsPending => remainingFrames > 0;

        /// <summary>
        /// Запланировать срабатывание через delayFrames кадров (не меньше одного).
        /// Повторный вызов перезапускает отсчёт.
        /// </summary>
        public void Schedule(int delayFrames)
        {
            // Values below 1, including 0 and negative, are raised to 1, so Schedule always fires
            // on a later Tick.
            remainingFrames = delayFrames < 1 ? 1 : delayFrames;
        }

        public void Cancel()
        {
            remainingFrames = 0;
        }

        /// <summary>
        /// Кадр прошёл. true ровно в кадр, когда запланированное срабатывание произошло
        /// (вызывающий обязан тут же выполнить действие).
        /// </summary>
        public bool Tick()
        {
            // A Tick after firing or after Cancel returns false, so the trigger fires once per
            // Schedule.
            if (remainingFrames <= 0) return false;
            remainingFrames--;
            return remainingFrames == 0;
        }
    }
}
