using System;
using System.Threading.Tasks;

namespace ALRALOR.Network.Signals {
    /// <summary>
    /// «Запрос действия отправлен» — не событие: событие в журнал кладётся,
    /// только когда и если кадр ушёл. Ушёл — публикует ровно одно
    /// действие-сигнал; не ушёл (закрытие сокета и прочее) — не публикует,
    /// метод возвращает false, чтобы вызывающий код не писал рядом свой
    /// submit_failed-вариант в той же ветке.
    /// </summary>
    public static class RequestSentSignal {
        /// <summary>
        /// send() и Publish выполняются синхронно в теле метода. Ещё не
        /// завершённая задача считается ушедшей и сигнал публикуется сразу;
        /// завершённая — только если она успешна и вернула true.
        /// </summary>
        public static Task<bool> Send(Func<Task<bool>> send, PlayerActionEventHub hub,
                PlayerActionEvent pressed) {
            // A null hub is rejected before send() runs, so a request is never sent without a
            // place to publish its signal.
            if (send == null) throw new ArgumentNullException(nameof(send));
            if (hub == null) throw new ArgumentNullException(nameof(hub));

            var task = send();
            // A null task counts as not sent: nothing is published and the caller gets false.
            if (task == null) return Task.FromResult(false);

            // A pending task is treated as sent, and the signal goes out right away. If it later
            // fails, the signal has already been published. Reading Result is reached only after
            // the task has completed without fault or cancel, so it never blocks.
            if (!task.IsCompleted || (!task.IsFaulted && !task.IsCanceled && task.Result)) {
                hub.Publish(pressed);
            }
            // The caller gets the original task back, so it still awaits the real outcome.
            return task;
        }
    }
}
