using System;
using System.Threading.Tasks;

namespace ALRALOR.Network
{
    /// <summary>
    /// Единственный владелец выгрузки сети. Сначала останавливаются retry и reconnect,
    /// затем сбрасывается граница сессии — ДО закрытия транспорта, не после.
    /// Закрытие транспорта идёт через finally: оно выполняется, даже если сброс
    /// бросил исключение. Повторные вызовы возвращают ту же задачу.
    /// </summary>
    internal sealed class NetworkShutdownCore
    {
        private readonly Action stopRetryAndReconnect;
        private readonly Func<Task> closeTransportAsync;
        private readonly Action resetClientSessionBoundary;
        private Task shutdownTask;

        public NetworkShutdownCore(
            Action stopRetryAndReconnect,
            Func<Task> closeTransportAsync,
            Action resetClientSessionBoundary)
        {
            this.stopRetryAndReconnect = stopRetryAndReconnect ?? throw new ArgumentNullException(nameof(stopRetryAndReconnect));
            this.closeTransportAsync = closeTransportAsync ?? throw new ArgumentNullException(nameof(closeTransportAsync));
            this.resetClientSessionBoundary = resetClientSessionBoundary ?? throw new ArgumentNullException(nameof(resetClientSessionBoundary));
        }

        public Task ShutdownAsync()
        {
            // The first call stores its task and every later call gets that same task back, even
            // after it completed or faulted, so shutdown runs at most once per instance.
            return shutdownTask ?? (shutdownTask = ShutdownCoreAsync());
        }

        private async Task ShutdownCoreAsync()
        {
            // Retry and reconnect stop before anything else, so no new connection attempt can
            // start while the session is being torn down.
            stopRetryAndReconnect();
            try
            {
                // The session boundary is reset while the transport is still open; the finally
                // still closes the transport if this reset throws.
                resetClientSessionBoundary();
            }
            finally
            {
                // An exception from the reset still propagates once the close has finished, so the
                // returned task faults.
                await closeTransportAsync();
            }
        }
    }
}
