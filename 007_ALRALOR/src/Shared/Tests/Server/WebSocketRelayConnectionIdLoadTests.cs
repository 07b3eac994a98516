/*
 * Pushes a WebSocket relay, attached to a loopback UDP server, through many short-lived client
 * connections and checks that each one is accepted, served and given its own endpoint. Setup
 * creates the UDP server, whose MessageReceived handler records the sender endpoint of every
 * delivered message. The test starts the relay on a free loopback port and runs a fixed number of
 * cycles across parallel workers that share one countdown and one counter object. It then waits
 * for deliveries and asserts on the counts and distinctness of the recorded endpoints. TearDown
 * disposes the relay before the UDP server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

// Нагрузочный прогон: после 15 535 полных connect/disconnect циклов новый запрос подключения
// проходит без отказа и получает новый адрес.
[TestFixture]
public class WebSocketRelayConnectionIdLoadTests
{
    // Число циклов, которое пересекает рубеж поколения 15 535: после этого новое соединение обязано пройти.
    private const int Cycles = 20100;
    /// <summary>
    /// Number of workers that take cycles from the shared countdown at the same time.
    /// </summary>
    private const int Concurrency = 24;

    // Потолок переждёма временной нехватки локального ресурса (порты, буферы, дескрипторы):
    // ретрай происходит только тогда, когда локальная сторона не смогла создать сокет.
    private const int MaxLocalShortageRetries = 400;

    /// <summary>
    /// Applied separately to connect, send and close, so a stalled step fails its cycle instead of
    /// hanging the run.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Limits the wait, after all workers finish, for deliveries to reach the UDP handler.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromMinutes(2);

    // Пауза перед повторной попыткой подключения при нехватке локального ресурса.
    private static readonly TimeSpan LocalShortageBackoff = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Any other socket error code, or an exception with no SocketException in its chain, ends the
    /// cycle as a refusal on first occurrence.
    /// </summary>
    private static readonly SocketError[] LocalShortageErrors =
    {
        SocketError.AddressAlreadyInUse,
        SocketError.AddressNotAvailable,
        SocketError.TooManyOpenSockets,
        SocketError.NoBufferSpaceAvailable,
    };

    private UdpServer? _udp;
    /// <summary>
    /// Assigned only after a successful start, so TearDown never disposes a relay that failed to
    /// bind.
    /// </summary>
    private WebSocketRelay? _relay;

    /// <summary>
    /// Replaced in every Setup, so each test counts only its own deliveries.
    /// </summary>
    private ConcurrentQueue<IPEndPoint> _received = new();

    [SetUp]
    public void Setup()
    {
        // The handler captures this local rather than the field, so it keeps writing to the queue
        // created in this setup.
        var received = new ConcurrentQueue<IPEndPoint>();
        _received = received;
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _udp.MessageReceived += (data, endpoint) =>
        {
            // Only the sender endpoint is recorded; the payload is ignored.
            received.Enqueue(endpoint);
            return Task.CompletedTask;
        };
    }

    [TearDown]
    public void TearDown()
    {
        // The relay is disposed before the UDP server it was attached to.
        _relay?.Dispose();
        _relay = null;
        _udp?.Dispose();
    }

    private static int PickFreePort()
    {
        // Binding to port 0 makes the OS choose a free port; stopping the listener at once
        // releases it for the relay.
        using var picker = new TcpListener(IPAddress.Loopback, 0);
        picker.Start();
        int port = ((IPEndPoint)picker.LocalEndpoint).Port;
        picker.Stop();
        return port;
    }

    // Порт выбирается заранее: между выбором и запуском relay его может занять кто-то чужой,
    // поэтому делается до пяти попыток на разных портах.
    private WebSocketRelay StartRelay()
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            int port = PickFreePort();
            var relay = new WebSocketRelay(
                NullLogger<WebSocketRelay>.Instance,
                _udp!,
                port,
                sendTimeout: TimeSpan.FromSeconds(10),
                maxConnections: int.MaxValue,
                maxMessageBytes: 65536,
                maxFragmentsPerMessage: 512,
                assemblyTimeout: TimeSpan.FromHours(1)); // длиннее всего прогона: не вмешивается
            // A false result means the relay could not take the port; it is disposed and another
            // port is tried.
            if (relay.StartLoopbackForTest(port))
            {
                _udp!.AttachWebSocketRelay(relay);
                _relay = relay;
                return relay;
            }

            relay.Dispose();
        }

        Assert.Fail("не удалось поднять тестовый relay ни на одном из пяти свободных портов петли");
        // Assert.Fail throws, so this return only satisfies the compiler.
        return null!;
    }

    // Нехватка локального ресурса ищется по цепочке InnerException: SocketException
    // с одним из кодов LocalShortageErrors.
    private static bool IsLocalResourceShortage(Exception exception)
    {
        // Walks from the outer exception inward, so a SocketException wrapped by the WebSocket
        // client is still found.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket
                && Array.IndexOf(LocalShortageErrors, socket.SocketErrorCode) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // Один цикл одного клиента: connect, один бинарный кадр, штатное закрытие.
    private static async Task RunOneCycleAsync(Uri uri, StrongCounters counters)
    {
        // Repeats only after a retriable connect failure, with a fresh ClientWebSocket each time.
        // With 400 retries at 50 ms, the backoff alone can add about 20 seconds to one cycle.
        for (int retry = 0; ; retry++)
        {
            var client = new ClientWebSocket();
            try
            {
                using (var connectCts = new CancellationTokenSource(OperationTimeout))
                {
                    await client.ConnectAsync(uri, connectCts.Token);
                }
            }
            catch (Exception exception)
            {
                client.Dispose();
                // Retry starts at 0, so a cycle makes at most 401 connect attempts.
                if (IsLocalResourceShortage(exception) && retry < MaxLocalShortageRetries)
                {
                    Interlocked.Increment(ref counters.LocalShortageRetries);
                    await Task.Delay(LocalShortageBackoff);
                    continue;
                }

                // Отказ подключения, включая нехватку локального ресурса сверх бюджета повторов,
                // считается отказом приёма.
                Interlocked.Increment(ref counters.Refusals);
                // Keeps one exception for the assertion message; later refusals are only counted.
                counters.FirstRefusal ??= exception;
                return;
            }

            try
            {
                using var connectCts = new CancellationTokenSource(OperationTimeout);
                // The assertions expect this one-byte frame to arrive as exactly one message at
                // the UDP handler per cycle.
                await client.SendAsync(new ArraySegment<byte>(new byte[1]), WebSocketMessageType.Binary, true, connectCts.Token);
                using var closeCts = new CancellationTokenSource(OperationTimeout);
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "load", closeCts.Token);
            }
            catch (Exception exception)
            {
                // Соединение принято, но отправка кадра или закрытие не удались: это сбой обслуживания.
                Interlocked.Increment(ref counters.ServiceFailures);
                counters.FirstServiceFailure ??= exception;
            }
            finally
            {
                client.Dispose();
            }

            // Once connected, the cycle ends whether or not send and close succeeded; service
            // failures are never retried.
            return;
        }
    }

    [Test]
    public async Task ConnectDisconnectCycles_BeyondTwentyThousand_AreServedWithoutRefusal()
    {
        // The test runs only when the variable equals exactly "1".
        if (Environment.GetEnvironmentVariable("U2_RUN_INTEGRATION") != "1")
        {
            Assert.Ignore("Integration tests require U2_RUN_INTEGRATION=1 (default off).");
        }

        WebSocketRelay relay = StartRelay();
        var uri = new Uri($"ws://127.0.0.1:{relay.ActivePort}/");
        var counters = new StrongCounters();

        int remaining = Cycles;
        var elapsed = Stopwatch.StartNew();
        var workers = new Task[Concurrency];
        for (int i = 0; i < Concurrency; i++)
        {
            workers[i] = Task.Run(async () =>
            {
                // Each decrement claims one cycle while the result is still non-negative. With
                // 20100 cycles, values 20099 down to 0 run work, and each of the 24 workers stops
                // on its first negative value, so exactly Cycles cycles run.
                while (Interlocked.Decrement(ref remaining) >= 0)
                {
                    await RunOneCycleAsync(uri, counters);
                }
            });
        }

        await Task.WhenAll(workers);

        // Доставка к игровому слою идёт асинхронно; ждём её не дольше DrainTimeout.
        var drain = Stopwatch.StartNew();
        // Polls every 50 ms and stops as soon as the expected count is reached or the timeout
        // passes.
        while (_received.Count < Cycles && drain.Elapsed < DrainTimeout)
        {
            await Task.Delay(50);
        }

        elapsed.Stop();
        // Snapshot taken once, so all later checks see the same set of endpoints.
        IPEndPoint[] identities = _received.ToArray();

        // IPEndPoint equality compares both address and port, so this set detects an endpoint
        // handed to two connections.
        var distinctIdentities = new HashSet<IPEndPoint>(identities);
        // Counts addresses alone, ignoring ports.
        var distinctAddresses = new HashSet<IPAddress>(identities.Select(e => e.Address));

        TestContext.WriteLine(
            $"U2-a31 нагрузочный прогон: циклов {Cycles}, длительность {elapsed.Elapsed.TotalSeconds:F1} с, " +
            $"отказов приёма {Interlocked.Read(ref counters.Refusals)}, " +
            $"сбоев обслуживания {Interlocked.Read(ref counters.ServiceFailures)}, " +
            $"переждано нехваток локального ресурса {Interlocked.Read(ref counters.LocalShortageRetries)}, " +
            $"сообщений доехало {identities.Length}, различных идентичностей {distinctIdentities.Count}, " +
            $"различных адресов {distinctAddresses.Count}");

        // Refusals are checked first, since a refused connection also lowers the delivery count
        // checked below.
        Assert.That(Interlocked.Read(ref counters.Refusals), Is.Zero,
            $"сервер отказал в приёме {Interlocked.Read(ref counters.Refusals)} раз из {Cycles} — " +
            $"первый отказ: {counters.FirstRefusal}");
        Assert.That(Interlocked.Read(ref counters.ServiceFailures), Is.Zero,
            $"соединение принято, но не обслужено, {Interlocked.Read(ref counters.ServiceFailures)} раз — " +
            $"первый сбой: {counters.FirstServiceFailure}");
        Assert.That(identities.Length, Is.EqualTo(Cycles),
            "до игрового слоя доехали не все сообщения — часть соединений обслужена не полностью");
        Assert.That(distinctIdentities.Count, Is.EqualTo(Cycles),
            "идентичность выдана повторно: два соединения получили один маршрут");
        // Every recorded endpoint must be one the relay itself recognizes as virtual.
        Assert.That(identities.All(WebSocketRelay.IsVirtualEndpoint), Is.True,
            "не каждая выданная идентичность распознаётся как WS-клиент");
        Assert.That(distinctAddresses.Count, Is.GreaterThanOrEqualTo(2),
            $"за {Cycles} циклов встречен один адрес — значит рубеж поколения (15 535) не пройден, и " +
            "число циклов не доказывает ничего о новой схеме");
    }

    /// <summary>
    /// Public fields so workers can pass them by ref to Interlocked. The long counters are read
    /// through Interlocked.Read, so each read is atomic.
    /// </summary>
    private sealed class StrongCounters
    {
        public long Refusals;
        public long ServiceFailures;
        public long LocalShortageRetries;
        public volatile Exception? FirstRefusal;
        public volatile Exception? FirstServiceFailure;
    }
}
