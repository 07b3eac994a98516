/*
 * Runs a live loopback WebSocketRelay against real ClientWebSocket and HttpClient callers to check
 * the launch secret, which is checked as an HTTP header before the WebSocket handshake. The tests
 * also cover exact-port startup, the busy-address predicate and the connection limit. Setup
 * creates a fresh UDP server and capturing logger for each test. CreateRelay and StartRelay record
 * every relay in _relays, and ConnectAsync and ExpectRefusedAsync record every client in _clients
 * paired with its relay. TearDown turns both lists into one cleanup object with per-client close,
 * abort and dispose delegates, a per-relay wait for the send lock count to reach zero, each
 * relay's Dispose and the UDP server's Dispose, run under a 15-second deadline. A few tests call
 * the relay's static predicates directly, and one searches the relay's source text for fixed
 * substrings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Приватный вход публичного сервера: relay не поднимается, пока в его адрес
/// не вошёл секрет — заголовком WebSocket-рукопожатия.
///
/// <para>Тесты бьют настоящим <see cref="ClientWebSocket"/> в живой
/// <see cref="WebSocketRelay"/> на петле: проверяются и отказ ДО рукопожатия,
/// и то, что отклонённая попытка не занимает слот единственного клиента, и
/// то, что продовый путь без секрета ведёт себя как прежде.</para>
/// </summary>
[TestFixture]
public class WebSocketRelayLaunchSecretTests
{
    /// <summary>
    /// Shared by relays and clients in the secret tests. Wrong values are derived from it by
    /// appending a suffix, dropping the last character or uppercasing it, so they differ from the
    /// secret by as little as one character.
    /// </summary>
    private const string Secret = "u2-launch-secret-9f3c1a";

    /// <summary>
    /// Used as the cancellation deadline for every WebSocket connect and as the HttpClient timeout,
    /// so a hung handshake fails the test after 10 seconds instead of blocking it.
    /// </summary>
    private static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Assigned in Setup, hence the null-forgiving initialiser. Every relay built during a test
    /// receives this same instance, and it is disposed through the cleanup object.
    /// </summary>
    private UdpServer _udp = null!;
    /// <summary>
    /// Recreated per test so Dump() shows only the current test's relay output. Dump() feeds
    /// failure messages and the check that no secret text was logged.
    /// </summary>
    private CapturingLogger<WebSocketRelay> _log = null!;

    /// <summary>Каждый поднятый реле владеет слушателем и портом; чисто за тестом.</summary>
    private readonly List<WebSocketRelay> _relays = new();

    /// <summary>
    /// Каждый открытый в тесте клиент вместе с relay'ем, которому он
    /// принадлежит. Теардаун передаёт клиентов очистке вместе с их relay'ем.
    /// </summary>
    private readonly List<(WebSocketRelay Relay, ClientWebSocket Client)> _clients = new();

    /// <summary>
    /// Built in TearDown from the two lists. Setup resets it to null so that each teardown builds
    /// its cleanup from the current test's relays and clients.
    /// </summary>
    private WebSocketRelayLaunchSecretCleanup? _cleanup;

    [SetUp]
    public void Setup()
    {
        // Port 0 and the loopback address are passed with a null logger. Only relay logging is
        // captured, because only that is inspected.
        _udp = new UdpServer(0, Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _log = new CapturingLogger<WebSocketRelay>();
        _cleanup = null;
    }

    [TearDown]
    public async Task TearDown()
    {
        if (_cleanup is null)
        {
            // Each relay becomes one named entry, and its clients are selected by reference
            // identity, so a client is closed together with the relay it connected to. Client
            // indices restart for each relay: two clients on the first relay become relay-0 with
            // client-0 and client-1.
            _cleanup = new WebSocketRelayLaunchSecretCleanup(
                _relays.Select((relay, relayIndex) => new WebSocketRelayLaunchSecretCleanup.Relay(
                    $"relay-{relayIndex}",
                    _clients
                        .Where(owned => ReferenceEquals(owned.Relay, relay))
                        .Select((owned, clientIndex) => new WebSocketRelayLaunchSecretCleanup.Client(
                            $"client-{clientIndex}",
                            token =>
                            {
                                // Закрывается только ещё открытый клиент;
                                // закрытый или так и не открытый не трогаем.
                                var state = owned.Client.State;
                                if (state is WebSocketState.None or WebSocketState.Closed or WebSocketState.Aborted)
                                {
                                    return Task.CompletedTask;
                                }
                                return owned.Client.CloseAsync(
                                    WebSocketCloseStatus.NormalClosure,
                                    "fixture completed",
                                    token);
                            },
                            owned.Client.Abort,
                            owned.Client.Dispose))
                        .ToArray(),
                    async token =>
                    {
                        // Дождаться, пока relay отпустит лок отправки.
                        while (relay.SendLockCountForTest != 0)
                        {
                            // Polls every 10 ms. If the 15-second deadline expires, Task.Delay
                            // throws on the cancelled token, so the wait cannot spin forever.
                            await Task.Delay(10, token);
                        }
                    },
                    relay.Dispose))
                    .ToArray(),
                _udp.Dispose);
        }

        try
        {
            // One deadline covers the whole cleanup run, not each step. The finally clears both
            // lists even if RunAsync throws, because NUnit reuses the fixture instance across
            // tests by default and stale entries would otherwise be cleaned again next time.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _cleanup.RunAsync(deadline.Token);
        }
        finally
        {
            _clients.Clear();
            _relays.Clear();
        }
    }

    // ------------------------------------------------------------------
    // Построение и подъём
    // ------------------------------------------------------------------

    private static int PickFreePort()
    {
        // Port 0 makes the OS assign a free loopback port. The probe is stopped at once, so the
        // number is only likely free: another socket can take it before the relay binds, which is
        // why callers retry.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Собирает реле с явными параметрами и регистрирует его на очистку.
    /// </summary>
    private WebSocketRelay CreateRelay(string? launchSecret, bool loopbackOnly = true, int maxConnections = 8)
    {
        // The positional arguments are fixed for every test. Only launchSecret, loopbackOnly and
        // maxConnections vary, and maxConnections fills two parameter slots. The relay is
        // registered before any start attempt, so even a relay that never started is disposed in
        // teardown.
        var relay = new WebSocketRelay(
            _log,
            _udp,
            0,
            null,
            3,
            65_536,
            512,
            null,
            32,
            null,
            null,
            null,
            4,
            64,
            maxConnections,
            maxConnections,
            10_000,
            TimeSpan.FromMinutes(5),
            4096,
            launchSecret: launchSecret,
            loopbackOnly: loopbackOnly);
        _relays.Add(relay);
        return relay;
    }

    /// <summary>
    /// Поднимает реле на петле через точный подъём на свободном номере;
    /// до пяти попыток.
    /// </summary>
    private WebSocketRelay StartRelay(string? launchSecret, bool loopbackOnly = true, int maxConnections = 8)
    {
        var relay = CreateRelay(launchSecret, loopbackOnly, maxConnections);

        // Each attempt asks for a new number, because a port that failed once was likely taken
        // between probing and binding.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (relay.TryStartOnExactPort(PickFreePort()))
            {
                return relay;
            }
        }

        // The relay log is attached because the relay's own account of why startup failed is only
        // visible there. Assert.Fail throws, so the following return exists only to satisfy the
        // compiler.
        Assert.Fail("не удалось поднять relay ни на одном из пяти свободных портов петли. "
            + $"Журнал relay'я: {_log.Dump()}");
        return null!;
    }

    /// <summary>
    /// Открывает клиент и регистрирует его для теардауна: он будет закрыт
    /// вместе со своим реле.
    /// </summary>
    /// <remarks>
    /// <para><c>CollectHttpResponseDetails</c> — без него
    /// <see cref="ClientWebSocket.HttpStatusCode"/> не заполняется, и отказ
    /// 401 не виден.</para>
    /// </remarks>
    private async Task<ClientWebSocket> ConnectAsync(WebSocketRelay relay, string? secretHeader)
    {
        var client = new ClientWebSocket();
        client.Options.CollectHttpResponseDetails = true; // иначе HttpStatusCode не заполняется
        if (secretHeader is not null)
        {
            client.Options.SetRequestHeader(WebSocketRelay.LaunchSecretHeader, secretHeader);
        }

        // The client is registered before connecting, so a connect that throws or times out still
        // leaves the client for teardown to abort and dispose.
        _clients.Add((relay, client));
        using var cts = new CancellationTokenSource(ClientTimeout);
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{relay.ActivePort}/"), cts.Token);
        return client;
    }

    /// <summary>
    /// Подключается и ждёт ОТКАЗА на уровне рукопожатия. Отвергнутое
    /// рукопожатие схлопывается в общий <see cref="WebSocketException"/> без
    /// кода, поэтому код ответа читается с самого клиента —
    /// <see cref="ClientWebSocket.HttpStatusCode"/> после отказа несёт тот
    /// самый код, каким ответил сервер.
    /// </summary>
    private async Task<HttpStatusCode?> ExpectRefusedAsync(WebSocketRelay relay, string? secretHeader)
    {
        // Built the same way as in ConnectAsync: CollectHttpResponseDetails must be on, or
        // HttpStatusCode stays unset after a refusal.
        var client = new ClientWebSocket();
        client.Options.CollectHttpResponseDetails = true;
        if (secretHeader is not null)
        {
            client.Options.SetRequestHeader(WebSocketRelay.LaunchSecretHeader, secretHeader);
        }

        // Registered before the attempt for the same reason as in ConnectAsync: a refused client
        // still has to be disposed.
        _clients.Add((relay, client));
        using var cts = new CancellationTokenSource(ClientTimeout);
        try
        {
            // Only WebSocketException is caught. A timeout surfaces as a cancellation exception
            // and fails the test directly, and a successful connect falls through to Assert.Fail
            // below.
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{relay.ActivePort}/"), cts.Token);
        }
        catch (WebSocketException exception)
        {
            // Отказ обязан прийти HTTP-ответом до рукопожатия, а не обрывом
            // соединения: без ответа сервера HttpStatusCode остаётся нулевым.
            Assert.That(
                client.HttpStatusCode,
                Is.Not.EqualTo(default(HttpStatusCode)),
                "ответа сервера не было вовсе — запрос не дошёл, "
                    + $"и об отказе сервера тест ничего не узнал: {exception.Message}"
                    + $" :: {exception.InnerException?.Message}");
            // The server's code is returned for the caller to compare: 401 when the secret is
            // rejected, 503 when the connection limit is reached.
            return client.HttpStatusCode;
        }

        Assert.Fail("рукопожатие принято, хотя должно было быть отклонено");
        return null; // недостижимо: Assert.Fail бросает
    }

    [Test]
    [Description("Верный секрет в заголовке рукопожатия — соединение принято.")]
    public async Task CorrectSecret_IsAccepted()
    {
        var relay = StartRelay(Secret);

        var client = await ConnectAsync(relay, Secret);

        Assert.That(client.State, Is.EqualTo(WebSocketState.Open));
    }

    [Test]
    [Description("Неверный секрет — отказ 401 на уровне HTTP, то есть ДО принятия рукопожатия.")]
    public async Task WrongSecret_IsRefusedBeforeHandshake()
    {
        var relay = StartRelay(Secret);

        // The tampered value begins with the whole secret, so a comparison that checked only a
        // prefix would wrongly accept it.
        var status = await ExpectRefusedAsync(relay, Secret + "-tampered");

        Assert.That(status, Is.EqualTo(HttpStatusCode.Unauthorized));
    }

    [Test]
    [Description("Заголовка нет вовсе — тот же отказ 401, что и у неверного значения.")]
    public async Task MissingSecretHeader_IsRefused()
    {
        var relay = StartRelay(Secret);

        var status = await ExpectRefusedAsync(relay, null);

        Assert.That(status, Is.EqualTo(HttpStatusCode.Unauthorized));
    }

    [Test]
    [Description("Пустой заголовок секретом не считается — отказ 401.")]
    public async Task EmptySecretHeader_IsRefused()
    {
        var relay = StartRelay(Secret);

        // Passing an empty string rather than null means the header is set with an empty value.
        // The missing-header case, by contrast, never calls SetRequestHeader.
        var status = await ExpectRefusedAsync(relay, string.Empty);

        Assert.That(status, Is.EqualTo(HttpStatusCode.Unauthorized));
    }

    [Test]
    [Description("Ни секрет, ни присланное значение не попадают в журнал отказа.")]
    public async Task RefusedHandshake_DoesNotLogSecrets()
    {
        var relay = StartRelay(Secret);
        // A value distinct from Secret, so finding it in the log can only mean the relay wrote out
        // the presented header.
        const string presented = "PRESENTED-WRONG-SECRET-CANARY";

        await ExpectRefusedAsync(relay, presented);

        // Dump covers everything the relay logged during this test, including the refusal just
        // made.
        var log = _log.Dump();
        Assert.That(log, Does.Not.Contain(Secret), "ожидаемый секрет в журнале");
        Assert.That(log, Does.Not.Contain(presented), "присланное значение в журнале");
    }

    [Test]
    [Description("Отклонённая попытка НЕ занимает слот единственного клиента.")]
    public async Task RefusedHandshake_DoesNotConsumeTheSingleClientSlot()
    {
        // Проверка секрета выполняется РАНЬШЕ взятия слота. Иначе любой
        // прохожий, угадавший только порт, оставлял бы мир без игрока
        // неверным рукопожатием.
        var relay = StartRelay(Secret, maxConnections: 1);

        // With a limit of one, a refused attempt that still held the slot would make the following
        // correct connect fail with 503.
        await ExpectRefusedAsync(relay, "WRONG-SECRET-FROM-ANOTHER-PROCESS");

        var client = await ConnectAsync(relay, Secret);
        Assert.That(client.State, Is.EqualTo(WebSocketState.Open));
    }

    [Test]
    [Description("При пределе в одного клиента второе подключение отклонено даже с верным секретом.")]
    public async Task SecondClient_WithCorrectSecret_IsRefusedByConnectionLimit()
    {
        var relay = StartRelay(Secret, maxConnections: 1);
        // The first client stays open, so the slot is occupied when the second attempt arrives.
        // Teardown closes it.
        var first = await ConnectAsync(relay, Secret); // остаётся открытым до конца теста
        Assert.That(first.State, Is.EqualTo(WebSocketState.Open));

        var status = await ExpectRefusedAsync(relay, Secret);

        // 503 rather than 401 shows that the secret passed and the connection limit refused the
        // attempt.
        Assert.That(status, Is.EqualTo(HttpStatusCode.ServiceUnavailable));
    }

    // ------------------------------------------------------------------
    // Публичный путь: секрет не задан — поведение не изменилось
    // ------------------------------------------------------------------

    [Test]
    [Description("H: relay без секрета принимает клиента как раньше — без всякого заголовка.")]
    public async Task RelayWithoutSecret_AcceptsClientWithoutHeader()
    {
        // A null secret builds a relay with no check at all; compare the blank-secret test, where
        // the constructor throws instead.
        var relay = StartRelay(null);

        var client = await ConnectAsync(relay, null);

        Assert.That(client.State, Is.EqualTo(WebSocketState.Open));
    }

    [Test]
    [Description("H: relay без секрета не начинает проверять посторонний заголовок.")]
    public async Task RelayWithoutSecret_IgnoresPresentedHeader()
    {
        var relay = StartRelay(null);

        var client = await ConnectAsync(relay, "UNRELATED-HEADER-VALUE");

        Assert.That(client.State, Is.EqualTo(WebSocketState.Open));
    }

    [Test]
    [Description("Отсутствие секрета (null) означает «проверки нет» — прежнее поведение публичного сервера.")]
    public void AbsentConfiguredSecret_MeansCheckIsOff()
    {
        // With no configured secret, LaunchSecretMatches returns true whether or not a value is
        // presented.
        Assert.That(WebSocketRelay.LaunchSecretMatches(null, null), Is.True);
        Assert.That(WebSocketRelay.LaunchSecretMatches(null, "что угодно"), Is.True);
    }

    [Test]
    [Description("Пустой секрет в конструкторе — ОШИБКА ПОСТРОЕНИЯ, а не тихое выключение проверки.")]
    public void BlankConfiguredSecret_IsRejectedByConstructor()
    {
        // Пустое значение — ошибка «значение есть, но оно пустое», а не
        // «значения нет»: молча выключать проверку нельзя.
        foreach (var blank in new[] { string.Empty, "   ", "\t" })
        {
            // Whitespace-only values count as blank too. Since the constructor throws before
            // CreateRelay reaches _relays.Add, nothing is left for teardown.
            var ex = Assert.Throws<ArgumentException>(() => CreateRelay(blank),
                $"пустое значение «{blank}» обязано отвергаться конструктором");
            Assert.That(ex!.ParamName, Is.EqualTo("launchSecret"),
                "отказ обязан называть параметр — иначе вызывающему нечего чинить");
        }
    }

    [Test]
    [Description("Отрицательный контроль: непустой секрет конструктор принимает как раньше.")]
    public void NonBlankConfiguredSecret_IsAccepted()
    {
        // Both relays are registered and disposed in teardown even though they are never started.
        Assert.DoesNotThrow(() => CreateRelay(Secret));
        Assert.DoesNotThrow(() => CreateRelay(null));
    }

    [Test]
    [Description("Сверка секрета: совпадение, несовпадение, разная длина, отсутствие значения.")]
    public void LaunchSecretMatches_JudgesExactValue()
    {
        // The expected side is UTF-8 bytes while the presented side is a string. Same length with
        // different letters (uppercase), one character longer and one character shorter must all
        // fail, as must null and empty.
        var expected = Encoding.UTF8.GetBytes(Secret);

        Assert.Multiple(() =>
        {
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, Secret), Is.True);
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, Secret + "x"), Is.False,
                "более длинное значение с верным началом");
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, Secret[..^1]), Is.False,
                "верный префикс — не секрет");
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, null), Is.False);
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, string.Empty), Is.False);
            Assert.That(WebSocketRelay.LaunchSecretMatches(expected, Secret.ToUpperInvariant()), Is.False,
                "регистр значим: секрет сверяется побайтово, а не как имя");
        });
    }

    // ------------------------------------------------------------------
    // Точный подъём: остановка и выбор номера
    // ------------------------------------------------------------------

    [Test]
    [Description("TryStartOnExactPort поднимается на свободном номере и запоминает именно его.")]
    public void TryStartOnExactPort_OnFreePort_Succeeds()
    {
        // Created but not started, so this test owns the only start attempt.
        var relay = CreateRelay(Secret);
        var port = PickFreePort();

        Assert.That(relay.TryStartOnExactPort(port), Is.True);
        Assert.That(relay.ActivePort, Is.EqualTo(port));
    }

    [Test]
    [Description("Занятый номер — отказ, и БЕЗ перехода на соседний.")]
    public void TryStartOnExactPort_OnBusyPort_FailsWithoutMovingToNeighbour()
    {
        // Точный подъём на занятом номере проваливается сразу и не
        // переходит на соседний номер.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        // Holding a TCP listener on a loopback port makes that exact number unavailable to the
        // relay.
        taken.Start();
        var busy = ((IPEndPoint)taken.LocalEndpoint).Port;

        try
        {
            var relay = CreateRelay(Secret);

            Assert.That(relay.TryStartOnExactPort(busy), Is.False);
            // A failed exact start leaves ActivePort at 0 and raises no prefixes. A relay that
            // moved to a neighbouring port would show a non-zero ActivePort here.
            Assert.That(relay.ActivePort, Is.Zero, "относительный номер не должен фиксироваться");
            Assert.That(relay.ActivePrefixes, Is.Empty, "слушатель не поднят вовсе");
        }
        finally
        {
            // Released in finally so the port is freed even when an assertion fails.
            taken.Stop();
        }
    }

    [Test]
    [Description("Повторный подъём уже работающего relay отклоняется, а не поднимает второй слушатель.")]
    public void TryStartOnExactPort_WhenAlreadyRunning_Refuses()
    {
        var relay = StartRelay(Secret);
        // The first start fixes this value. The second call uses a different free port and must
        // neither succeed nor overwrite the recorded port.
        var active = relay.ActivePort;

        Assert.That(relay.TryStartOnExactPort(PickFreePort()), Is.False);
        Assert.That(relay.ActivePort, Is.EqualTo(active));
    }

    [Test]
    [Description("Отсев номеров — ТОТ ЖЕ, что у продового Start(): паритет, а не своё правило.")]
    public void TryStartOnExactPort_FiltersPortsExactlyLikeProductionStart()
    {
        // Отсев номеров общий у точного подъёма и продового Start(): ноль,
        // отрицательный и верхний номер отсеиваются тем же правилом.
        var relay = CreateRelay(Secret);

        Assert.Multiple(() =>
        {
            // 0, -1 and 65535 are all rejected. The message on the last case states that Start()
            // itself takes only candidates below 65535.
            Assert.That(relay.TryStartOnExactPort(0), Is.False, "ноль отсеивает и Start()");
            Assert.That(relay.TryStartOnExactPort(-1), Is.False, "отрицательный отсеивает и Start()");
            Assert.That(relay.TryStartOnExactPort(65_535), Is.False,
                "верхняя граница фильтра совпадает с Start(): он берёт кандидатов строго меньше 65535");
        });
    }

    [Test]
    [Description("loopbackOnly: единственный префикс — 127.0.0.1, никакого wildcard и никакого localhost.")]
    public void LoopbackOnly_RaisesSinglePrefixOnLoopbackAddress()
    {
        var relay = StartRelay(Secret);

        // Префикс ровно один, и это буквально 127.0.0.1:{порт}:
        // ни http://+, ни localhost.
        Assert.That(
            relay.ActivePrefixes,
            Is.EqualTo(new[] { $"http://127.0.0.1:{relay.ActivePort}/" }));
    }

    [Test]
    [Description("loopbackOnly: слушатель действительно отвечает на 127.0.0.1.")]
    public async Task LoopbackOnly_AnswersOnLoopback()
    {
        var relay = StartRelay(Secret);
        using var http = new HttpClient { Timeout = ClientTimeout };

        // A plain HTTP GET to /health with no secret header. A 200 shows that this path answers
        // without the handshake check.
        var response = await http.GetAsync($"http://127.0.0.1:{relay.ActivePort}/health");

        Assert.That((int)response.StatusCode, Is.EqualTo(200));
    }

    // ------------------------------------------------------------------
    // Предикат «адрес занят»
    // ------------------------------------------------------------------

    [Test]
    [Description("ЖИВАЯ ПЛАТФОРМА: настоящий занятый адрес опознаётся как повод взять новый номер.")]
    public void BusyAddress_OnThisPlatform_IsRecognisedAsRetryable()
    {
        // Проверяется настоящий отказ платформы на занятом адресе, а не
        // только заранее известные коды.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        // Occupies a loopback port so the raw HttpListener below meets a genuinely busy address.
        taken.Start();
        var busy = ((IPEndPoint)taken.LocalEndpoint).Port;

        try
        {
            HttpListenerException? observed = null;
            try
            {
                // Отдельный HttpListener, а не реле: нужен сырой отказ платформы.
                var monitor = new HttpListener { Prefixes = { $"http://127.0.0.1:{busy}/" } };
                // If Start succeeds, Close runs, observed stays null, and the assertion below
                // reports that the case lost its premise.
                monitor.Start();
                monitor.Close();
            }
            catch (HttpListenerException exception)
            {
                observed = exception;
            }

            Assert.That(observed, Is.Not.Null,
                "подъём на занятом адресе не дал отказа — кейс потерял предмет");
            // The failure message includes the platform's ErrorCode, so a run on a new platform
            // shows the exact code the predicate missed.
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(observed!),
                Is.True,
                "на этой платформе занятый адрес приходит кодом "
                    + $"{observed!.ErrorCode}, и предикат "
                    + "его не опознал: подъём приватного слушателя "
                    + "прекратится там, где обязан был взять новый номер");
        }
        finally
        {
            taken.Stop();
        }
    }

    [Test]
    [Description("Неизвестный код — ПОСТОЯННАЯ ошибка: перечисляется законный случай, а не опасные.")]
    public void UnknownErrorCode_IsNotRetryable()
    {
        // Закрытый список законных повторов. Тест, проверяющий только то, что
        // перечисленное повторяется, регресса «EACCES вдруг тоже считается»
        // не поймал бы — отсюда и тест на НЕперечисленное.
        Assert.Multiple(() =>
        {
            // Every code outside the accepted list must return false, so a code wrongly added to
            // the list is caught here.
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(13)),
                Is.False,
                "EACCES — не «адрес занят», повторять бессмысленно");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(5)),
                Is.False,
                "ERROR_ACCESS_DENIED — тоже не «адрес занят»");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(1)),
                Is.False,
                "код, которого мы никогда не видели, обязан считаться постоянной ошибкой");
        });
    }

    [Test]
    [Description("Код «адрес занят» каждой целевой платформы опознаётся как повод повторить.")]
    public void AddressAlreadyInUseCodes_CoverEveryTargetPlatform()
    {
        Assert.Multiple(() =>
        {
            // Windows' socket code is taken from SocketError instead of a literal. The others are
            // literals named in each assertion message.
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(
                    new HttpListenerException((int)SocketError.AddressAlreadyInUse)),
                Is.True,
                "WSAEADDRINUSE — сокетный путь Windows");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(48)),
                Is.True,
                "EADDRINUSE на macOS/BSD");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(98)),
                Is.True,
                "EADDRINUSE на Linux");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(32)),
                Is.True,
                "ERROR_SHARING_VIOLATION — конфликт регистрации префикса в HTTP.SYS");
            Assert.That(
                WebSocketRelay.IsAddressAlreadyInUse(new HttpListenerException(183)),
                Is.True,
                "ERROR_ALREADY_EXISTS — он же");
        });
    }

    /// <summary>
    /// Marked with the LeftOut category, unlike the other tests in this fixture.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    [Description("Остановка на постоянной ошибке включена ТОЛЬКО на приватном входе, не у продового Start().")]
    public void PermanentFailureIsSurfaced_OnlyOnTheExactPortEntry()
    {
        // Различение постоянной ошибки включено намеренно и только на
        // приватном входе; публичный Start() сохраняет прежнее поведение.
        // Проверяется по исходнику relay'я.
        var source = RelaySourceText();

        // Searches run on normalised text in which every whitespace run is one space, so the
        // search strings use single spaces.
        var exactPortAt = source.IndexOf(
            "public bool TryStartOnExactPort(int port)", StringComparison.Ordinal);
        Assert.That(exactPortAt, Is.GreaterThanOrEqualTo(0), "приватный вход подъёма не найден");

        // The next TryStartOnPort after the exact-port entry marks where that method's body ends.
        // The slice between the two positions is treated as the body.
        var privateStartAt = source.IndexOf(
            "private bool TryStartOnPort(", exactPortAt, StringComparison.Ordinal);
        Assert.That(
            privateStartAt,
            Is.GreaterThan(exactPortAt),
            "общий подъём не найден после приватного входа");

        var exactPortBody = source[exactPortAt..privateStartAt];
        Assert.Multiple(() =>
        {
            Assert.That(
                exactPortBody,
                Does.Contain("surfacePermanentFailure: true"),
                "приватный вход перестал отличать постоянную ошибку от занятого адреса: "
                    + "повторы снова пойдут впустую, а человек получит диагноз про гонку "
                    + "портов, которой не было");
            // Checked against the whole source rather than the slice, so a second call passing
            // true anywhere else makes the count two.
            Assert.That(
                CountOccurrences(source, "surfacePermanentFailure: true"),
                Is.EqualTo(1),
                "различение просочилось за пределы приватного входа — продовый "
                    + "Start() обязан сохранять прежнее поведение при любой ошибке подъёма");
            // The default value is required to be false, so callers that omit the argument keep
            // the old behaviour.
            Assert.That(
                source,
                Does.Contain("bool surfacePermanentFailure = false"),
                "умолчание обязано быть «не поднимать»: иначе публичный путь меняет "
                    + "поведение молча, просто потому что кто-то забыл передать аргумент");
        });
    }

    private static string RelaySourceText([CallerFilePath] string thisFile = "")
    {
        // CallerFilePath supplies this test file's compile-time path. Three levels up, then
        // server/Network, must point at the relay source, so the check needs the source tree
        // present at that path at runtime.
        var repoRoot = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(thisFile)!,
            "..", "..", "..", "server", "Network", "WebSocketRelay.cs"));
        Assert.That(File.Exists(repoRoot), Is.True, $"исходник relay'я не найден: {repoRoot}");

        // Drops only lines whose first non-space characters are //. Trailing comments and block
        // comments stay in the text.
        var withoutComments = File.ReadLines(repoRoot)
            .Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal));
        // Collapses every whitespace run to one space, so line breaks and indentation cannot hide
        // a match. For example, "bool surfacePermanentFailure =" followed by a line break and
        // "false" becomes "bool surfacePermanentFailure = false".
        return Regex.Replace(string.Join("\n", withoutComments), "\\s+", " ");
    }

    private static int CountOccurrences(string text, string form)
    {
        var count = 0;
        // Restarts the search one character after each match, so overlapping matches count: "aa"
        // occurs twice in "aaa".
        for (var index = text.IndexOf(form, StringComparison.Ordinal);
             index >= 0;
             index = text.IndexOf(form, index + 1, StringComparison.Ordinal))
        {
            count++;
        }
        return count;
    }

    // ------------------------------------------------------------------
    // Публичные номера не конкурируют с приватными
    // ------------------------------------------------------------------

    [Test]
    [Description("Занятый 8080 не ломает запуск приватного мира — он поднимается на своём номере.")]
    public void BusyDefaultPublicPort_DoesNotBreakPersonalStartup()
    {
        // Приватный вход не конкурирует за продовый номер публичного
        // сервера. Тест занимает 8080 заранее, и личный запуск всё равно
        // должен подняться на своём номере.
        const int publicDefaultPort = 8080;
        // Stays null when 8080 is already taken by someone else. Then there is nothing to stop in
        // the finally below.
        TcpListener? productionRelay = null;
        try
        {
            // The literal equals publicDefaultPort.
            productionRelay = new TcpListener(IPAddress.Loopback, 8080);
            productionRelay.Start();
        }
        catch (SocketException)
        {
            // На машине уже кто-то держит 8080 — условие кейса выполнено само.
            productionRelay = null;
        }

        try
        {
            var relay = CreateRelay(Secret);

            // Сначала убедиться, что 8080 relay'ю действительно недоступен:
            // иначе кейс теряет предмет.
            Assert.That(
                relay.TryStartOnExactPort(publicDefaultPort),
                Is.False,
                $"порт {publicDefaultPort} оказался свободен — условие кейса не выполнено, "
                    + "и утверждение ниже ничего не значит");

            // До пяти попыток: свободный номер может занять кто-то другой
            // между выбором и подъёмом.
            bool started = false;
            var port = 0;
            // The loop stops at the first success. After it, port holds the last number tried,
            // which is the one the relay started on when started is true.
            for (var attempt = 0; attempt < 5 && !started; attempt++)
            {
                port = PickFreePort();
                started = relay.TryStartOnExactPort(port);
            }

            Assert.That(
                started,
                Is.True,
                $"приватный relay не поднялся при занятом {publicDefaultPort}. "
                    + $"Журнал relay'я: {_log.Dump()}");
            Assert.Multiple(() =>
            {
                // Свой номер, не 8080, и слушатель на петле.
                Assert.That(port, Is.Not.EqualTo(publicDefaultPort));
                Assert.That(relay.ActivePort, Is.EqualTo(port),
                    "relay поднят не на том номере, который был выбран");
                Assert.That(
                    relay.ActivePrefixes,
                    Is.EqualTo(new[] { $"http://127.0.0.1:{port}/" }),
                    "приватный слушатель обязан остаться на петле и на своём номере");
            });
        }
        finally
        {
            // Stops the listener only if this test opened it, and never stops one belonging to
            // another process.
            productionRelay?.Stop();
        }
    }

    // ------------------------------------------------------------------
    // Два запуска рядом
    // ------------------------------------------------------------------

    [Test]
    [Description("Два параллельных запуска: у каждого свой порт, свой секрет и свой клиент.")]
    public async Task TwoRelaysSideBySide_EachServesOnlyItsOwnClient()
    {
        // Секрет привязан к реле, а не к процессу: два мира — два relay'я —
        // два секрета на `127.0.0.1` и двух номерах.
        var first = StartRelay("u2-world-one-secret");
        var second = StartRelay("u2-world-two-secret");

        Assert.That(second.ActivePort, Is.Not.EqualTo(first.ActivePort),
            "два запуска встали на один порт — миры делят слушателя");

        var firstClient = await ConnectAsync(first, "u2-world-one-secret");
        var secondClient = await ConnectAsync(second, "u2-world-two-secret");

        Assert.Multiple(() =>
        {
            Assert.That(firstClient.State, Is.EqualTo(WebSocketState.Open));
            Assert.That(secondClient.State, Is.EqualTo(WebSocketState.Open));
        });

        // Each relay gets the other's valid secret. With the default limit of eight there is room,
        // so the 401 comes from the secret check alone.
        var crossedFirst = await ExpectRefusedAsync(first, "u2-world-two-secret");
        Assert.That(crossedFirst, Is.EqualTo(HttpStatusCode.Unauthorized));
        var crossedSecond = await ExpectRefusedAsync(second, "u2-world-one-secret");
        Assert.That(crossedSecond, Is.EqualTo(HttpStatusCode.Unauthorized));
    }
}
