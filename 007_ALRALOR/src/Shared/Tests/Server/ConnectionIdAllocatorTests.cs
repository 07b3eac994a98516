using System.Net;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Свойства <see cref="ConnectionIdAllocator"/> — схемы выдачи идентичностей WS-клиентам. Прежняя
/// схема различала идентичности только номером порта и не отказывала нигде: за последним портом
/// ключ повторялся, <c>Channels[key] = receiver</c> затирал маршрут предыдущего соединения, и
/// трафик одного соединения уходил другому. Новая схема делит выдачу на поколения, которые
/// различаются адресом, и по исчерпании всей ёмкости отказывает без исключения.
/// </summary>
[TestFixture]
public class ConnectionIdAllocatorTests
{
    /// <summary>
    /// The first identity is this base plus one and the first generation ends at MaxPort, so with
    /// 50000 one generation holds 65535 - 50000 = 15535 ports.
    /// </summary>
    private const int BasePort = 50000;

    // Доказательство «без поломки» ведётся числом циклов ВЫДАЧА→ВОЗВРАТ. Число должно быть БОЛЬШЕ
    // ёмкости одного поколения, иначе тест удостоверил бы лишь то, что хватило самого поколения,
    // и не нашёл бы схему, упирающуюся в его границу.
    private const int LoadCycles = 25000;

    /// <summary>
    /// Выдача с понятным отказом: без <c>Assert.Fail</c> <c>out</c>-параметр остался бы
    /// <c>null</c>, и тест упал бы дальше с <c>NullReferenceException</c>, сообщение которого ничего
    /// не говорит о провале схемы выдачи. Возврат — только из положительной ветки.
    /// </summary>
    private static IPEndPoint AllocateOrFail(ConnectionIdAllocator allocator, string because)
    {
        // Assert.Fail throws, so the return below runs only after a successful allocation and the
        // null-forgiving operator never hides a real null.
        if (!allocator.TryAllocate(out IPEndPoint? identity))
            Assert.Fail(because);

        return identity!;
    }

    [Test]
    public void AllocateReleaseCycles_AcrossGenerationBoundary_NeverFail_AndYieldDistinctWsIdentities()
    {
        // A fresh allocator per test, because several tests move its position with SetNextForTest
        // and must not leak that into one another.
        ConnectionIdAllocator allocator = new ConnectionIdAllocator(BasePort);
        HashSet<IPEndPoint> issued = new HashSet<IPEndPoint>();
        HashSet<IPAddress> addresses = new HashSet<IPAddress>();

        // With a base of 50000, the 25000 cycles pass the first generation's 15535 ports and reach
        // the second, which is what the address-count check at the end relies on.
        for (int i = 0; i < LoadCycles; i++)
        {
            IPEndPoint connectionId = AllocateOrFail(
                allocator,
                $"выдача провалилась на цикле #{i + 1} из {LoadCycles} — то есть схема упёрлась в " +
                $"предел задолго до своей ёмкости ({allocator.CapacityForTest})");

            Assert.That(
                WebSocketRelay.IsVirtualEndpoint(connectionId),
                Is.True,
                $"идентичность {connectionId} не распознаётся как WS-клиент: маршрутизация исходящих " +
                $"и transport-aware решения относят её к UDP-клиенту");

            Assert.That(
                issued.Add(connectionId),
                Is.True,
                $"идентичность {connectionId} выдана ПОВТОРНО на цикле #{i + 1}: два соединения " +
                $"получили бы один маршрут, и трафик одного уходил бы другому");

            // Addresses are collected separately because the port alone repeats across generations
            // and only the address shows that a boundary was crossed.
            addresses.Add(connectionId.Address);
            // Each identity is released before the next allocation, so the run measures the total
            // positions issued, not how many can be held at once.
            allocator.Release(connectionId);
        }

        Assert.That(issued.Count, Is.EqualTo(LoadCycles), "различных идентичностей ровно по числу циклов");
        Assert.That(allocator.ReleasedCountForTest, Is.EqualTo(LoadCycles), "каждая выдача возвращена");

        // Свойство, которое отличает схему с поколениями от прежней: за границей поколения
        // меняется адрес. Все остальные проверки выше держались и на прежней схеме.
        Assert.That(
            addresses.Count,
            Is.GreaterThanOrEqualTo(2),
            $"за {LoadCycles} циклов встречен ОДИН адрес ({string.Join(", ", addresses)}) — значит " +
            $"граница поколения ({allocator.PortsPerGenerationForTest}) не пройдена, и число циклов " +
            $"не доказывает ничего о новой схеме");
    }

    [Test]
    public void NextGeneration_RepeatsPortNumber_ButIdentityStaysDistinct_ByAddress()
    {
        ConnectionIdAllocator allocator = new ConnectionIdAllocator(BasePort);

        // Position 0 and position PortsPerGeneration are the same offset in adjacent generations,
        // so they must produce the same port and differ only in address.
        allocator.SetNextForTest(0);
        IPEndPoint firstGeneration = AllocateOrFail(allocator, "первая позиция схемы обязана выдать идентичность");

        allocator.SetNextForTest(allocator.PortsPerGenerationForTest);
        IPEndPoint secondGeneration =
            AllocateOrFail(allocator, "первая позиция второго поколения обязана выдать идентичность");

        // This checks the setup itself: if the ports differ, the address comparison below proves
        // nothing about reusing a port.
        Assert.That(
            secondGeneration.Port,
            Is.EqualTo(firstGeneration.Port),
            "предпосылка сценария: номера портов на границе поколения обязаны совпасть — иначе тест " +
            "проверяет не ту точку схемы");

        Assert.That(
            secondGeneration.Address,
            Is.Not.EqualTo(firstGeneration.Address),
            "тот же номер порта выдан с тем же адресом — полный ключ повторился, и два соединения " +
            "стали неразличимы");

        // Compares whole endpoints, which is the equality a routing dictionary keyed by IPEndPoint
        // uses.
        Assert.That(
            secondGeneration,
            Is.Not.EqualTo(firstGeneration),
            "идентичности равны как ключи маршрутизации");

        // The recogniser must accept every generation's address, not just the loopback address of
        // the first.
        Assert.That(
            WebSocketRelay.IsVirtualEndpoint(secondGeneration),
            Is.True,
            $"идентичность второго поколения {secondGeneration} не распознаётся как WS-клиент — " +
            $"предикат сузился до одного адреса и перестал узнавать собственных клиентов");
    }

    [Test]
    public void FirstGeneration_MatchesPreviousScheme_ByteForByte()
    {
        ConnectionIdAllocator allocator = new ConnectionIdAllocator(BasePort);

        // Первая позиция схемы обязана совпасть с первой выдачей прежней схемы.
        IPEndPoint first = AllocateOrFail(allocator, "первая позиция схемы обязана выдать идентичность");

        // Последняя позиция первого поколения обязана совпасть с прежним потолком.
        allocator.SetNextForTest(allocator.PortsPerGenerationForTest - 1);
        // Position PortsPerGeneration - 1 is the last one of the first generation and must map to
        // exactly MaxPort, with no off-by-one at either end.
        IPEndPoint last = AllocateOrFail(allocator, "последняя позиция первого поколения обязана выдать идентичность");

        Assert.That(
            first,
            Is.EqualTo(new IPEndPoint(IPAddress.Loopback, allocator.BasePortForTest + 1)),
            "первая идентичность схемы обязана остаться прежней: 127.0.0.1 и base + 1");

        Assert.That(
            last,
            Is.EqualTo(new IPEndPoint(IPAddress.Loopback, IPEndPoint.MaxPort)),
            "последняя идентичность первого поколения обязана остаться прежней: 127.0.0.1 и MaxPort");
    }

    [Test]
    public void SchemeBoundary_LastPositionAllocates_BeyondItRefusesWithoutThrowing_AndStaysStable()
    {
        ConnectionIdAllocator allocator = new ConnectionIdAllocator(BasePort);

        // Граница проверена с ОБЕИХ сторон: последняя допустимая позиция выдаёт, всё за ней — отказ.
        allocator.SetNextForTest(allocator.CapacityForTest - 1L);
        // Capacity - 1 is the last valid position, so the allocator is not yet exhausted here and
        // must still issue one identity.
        Assert.That(
            allocator.IsExhausted,
            Is.False,
            "на последней допустимой позиции схема ещё не исчерпана — отказ на шаг раньше времени " +
            "отнимал бы у сервера последнюю идентичность");

        IPEndPoint lastIdentity =
            AllocateOrFail(allocator, "последняя допустимая позиция обязана выдать идентичность");

        Assert.That(
            WebSocketRelay.IsVirtualEndpoint(lastIdentity),
            Is.True,
            $"последняя идентичность схемы {lastIdentity} не распознаётся как WS-клиент");

        Assert.That(
            allocator.IsExhausted,
            Is.True,
            "схема пройдена до конца, а признак исчерпания ложен — здоровье сервера соврёт о том, " +
            "что он способен принимать соединения");

        // За границей каждая попытка обязана вернуть отказ, а не бросить исключение, и тысяча
        // отказов подряд не должна сдвинуть счётчик.
        for (int attempt = 0; attempt < 1000; attempt++)
        {
            // Both start with values opposite to the expected result, so a call that neither
            // assigns nor throws still fails the checks below.
            bool allocated = true;
            IPEndPoint? connectionId = null;
            Assert.DoesNotThrow(
                () => allocated = allocator.TryAllocate(out connectionId),
                $"попытка #{attempt + 1} за границей схемы БРОСИЛА. Именно это и есть дефект: " +
                $"исключение возникает там, где отказать клиенту уже нечем");

            Assert.That(allocated, Is.False, $"попытка #{attempt + 1} обязана вернуть отказ");
            Assert.That(connectionId, Is.Null, "при отказе идентичности нет");
        }

        // Resetting the position must also clear IsExhausted, so that flag has to be derived from
        // the position and not latched.
        allocator.SetNextForTest(0);

        Assert.That(
            allocator.IsExhausted,
            Is.False,
            "признак исчерпания оказался защёлкой: снявшееся состояние обязано сниматься и в нём");

        // If the refused attempts had advanced the counter, this would not be base + 1 again.
        IPEndPoint afterReset = AllocateOrFail(allocator, "свежая схема снова выдаёт");
        Assert.That(
            afterReset,
            Is.EqualTo(new IPEndPoint(IPAddress.Loopback, allocator.BasePortForTest + 1)),
            "тысяча отвергнутых попыток сдвинула счётчик — значит отказ не бесплатен, и достаточно " +
            "долгий поток отказов уводит выдачу в чужие идентичности");
    }

    [Test]
    public void ConcurrentAllocation_NeverIssuesOneIdentityTwice_AndStopsAtSchemeEnd()
    {
        ConnectionIdAllocator allocator = new ConnectionIdAllocator(BasePort);
        // Exactly one generation, the last 15535 positions with a base of 50000, is left before
        // the end of the scheme.
        int remaining = allocator.PortsPerGenerationForTest;

        // До конца схемы остаётся ровно одно поколение: параллельные потоки обязаны выбрать его
        // целиком, без повторов, и остановиться на границе схемы.
        allocator.SetNextForTest(allocator.CapacityForTest - remaining);

        // Запас сверх равной доли на неравномерное распределение работы между потоками.
        int perWorker = (remaining / 8) + 500;

        // One slot per worker: each task writes only its own index and its own list, so gathering
        // the results needs no lock.
        List<IPEndPoint>[] harvested = new List<IPEndPoint>[8];
        Parallel.For(0, 8, worker =>
        {
            List<IPEndPoint> local = new List<IPEndPoint>();
            for (int i = 0; i < perWorker; i++)
                if (allocator.TryAllocate(out IPEndPoint? identity))
                    local.Add(identity!);

            harvested[worker] = local;
        });

        // SelectMany runs after Parallel.For has returned, so every slot is already filled.
        IPEndPoint[] all = harvested.SelectMany(list => list).ToArray();

        Assert.That(
            all.Distinct().Count(),
            Is.EqualTo(all.Length),
            "одна идентичность выдана двум потокам — исходящий трафик одного соединения уходил бы другому");

        // An exact count catches two faults at once: positions lost to a race and allocations past
        // the boundary.
        Assert.That(
            all.Length,
            Is.EqualTo(remaining),
            "выдано не ровно столько, сколько оставалось в схеме: либо часть остатка потеряна гонкой, " +
            "либо выдача вышла за границу");

        Assert.That(
            all.All(WebSocketRelay.IsVirtualEndpoint),
            Is.True,
            "каждая выданная идентичность распознаётся как WS-клиент");
    }

    [Test]
    public void BasePortOutsideRange_IsRejectedAtConstruction()
    {
        // MaxPort is refused because the first identity would be base + 1, which lies past the
        // valid port range.
        Assert.Throws<ArgumentOutOfRangeException>(
            () => new ConnectionIdAllocator(IPEndPoint.MaxPort));

        Assert.Throws<ArgumentOutOfRangeException>(
            () => new ConnectionIdAllocator(-1));
    }
}
