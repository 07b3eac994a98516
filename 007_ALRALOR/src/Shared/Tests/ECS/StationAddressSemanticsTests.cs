using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Семантика адреса станции в мире секторов: пустое поле (0, 0),
/// адрес игрока в полёте и адрес пристыкованного игрока.
/// </summary>
[TestFixture]
public sealed class StationAddressSemanticsTests
{
    /// <summary>
    /// A fixed server time is used for every location context; none of these tests depend on its
    /// value.
    /// </summary>
    private const double ServerNowMs = 1000.0;

    private GameContext _context = null!;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    // ── StationAddress.IsNone ───────────────────────────────────────────

    /// <summary>
    /// Пустое поле (0, 0) — пустое, станции у него нет.
    /// </summary>
    [Test]
    public void None_IsEmptySlot_WithoutStation()
    {
        Assert.That(
            StationAddress.None.IsNone,
            Is.True,
            "None — пустое поле");
        Assert.That(
            StationAddress.None.HasStation,
            Is.False,
            "у пустого поля станции нет");
    }

    /// <summary>
    /// (0, 5) — валидный адрес станции в sandbox-мире, он НЕ пустой.
    /// </summary>
    [Test]
    public void SandboxAddress_SectorZeroWithStation_IsNotNone()
    {
        // Sector 0 counts as a real sector here. An address is empty only when both fields are 0,
        // so a station id alone makes it not empty.
        var address = new StationAddress(SectorIndex: 0, StationId: 5);

        Assert.That(
            address.IsNone,
            Is.False,
            "(0, 5) — валидный адрес sandbox-мира");
        Assert.That(
            address.HasStation,
            Is.True,
            "станция №5 указана");
    }

    /// <summary>
    /// Летящий игрок: сектор выбран, станции нет. Это не пустое поле,
    /// а HasStation отличает его от адреса со станцией.
    /// </summary>
    [Test]
    public void SectorWithoutStation_IsNotNone_ButHasNoStation()
    {
        // Station id 0 means there is no station. IsNone and HasStation answer different questions
        // and must not be swapped.
        var inFlight = new StationAddress(SectorIndex: 1, StationId: 0);

        Assert.That(
            inFlight.IsNone,
            Is.False,
            "сектор ненулевой — адрес не пустой");
        Assert.That(
            inFlight.HasStation,
            Is.False,
            "станции нет — это и проверяет HasStation");
    }

    // ── StationAddressResolver.PlayerAddress ────────────────────────────

    /// <summary>
    /// InFlight-игрок в секторном мире: его адрес — пара
    /// (сектор мира, станция 0), он не пустой.
    /// </summary>
    [Test]
    public void PlayerAddress_InFlightInSectoredWorld_KeepsSectorAndIsNotNone()
    {
        // The fixture sets up a sector singleton with index 1, so InFlight players get that sector
        // index in their address, not 0.
        var resolver = SectorAddressTestFixture.WithSector(_context, sectorId: 1);
        var player = _context.CreateEntity();
        // Station id 0 goes with InFlight; only Docked carries a real station id.
        player.AddLocationContext(
            LocationState.InFlight, 0, ServerNowMs);

        var address = resolver.PlayerAddress(player);

        Assert.That(
            address,
            Is.EqualTo(SectorAddressTestFixture.Perekrestok(0)),
            "адрес игрока в полёте — пара (сектор мира, 0)");
        Assert.That(
            address.IsNone,
            Is.False,
            "IsNone НЕ признак «игрок в полёте» — сектор ненулевой");
        // Code checking "not at a station" must use HasStation, because IsNone stays false for a
        // flying player in a sectored world.
        Assert.That(
            address.HasStation,
            Is.False,
            "корректная проверка «игрок не на станции» — HasStation");
    }

    /// <summary>
    /// PlayerAddress на InFlight-игроке равен AddressOf(0) — адреса мира
    /// даёт один производитель.
    /// </summary>
    [Test]
    public void PlayerAddress_InFlight_EqualsAddressOfStationZero()
    {
        var resolver = SectorAddressTestFixture.WithSector(_context, sectorId: 1);
        var player = _context.CreateEntity();
        player.AddLocationContext(
            LocationState.InFlight, 0, ServerNowMs);

        var playerAddress = resolver.PlayerAddress(player);

        // PlayerAddress for a flying player must equal AddressOf(0), so addresses built either way
        // compare equal.
        Assert.That(
            playerAddress,
            Is.EqualTo(resolver.AddressOf(0)),
            "PlayerAddress и AddressOf — один производитель адресов мира");
    }

    /// <summary>
    /// Игрок у станции: HasStation = true, адрес не пустой.
    /// </summary>
    [Test]
    public void PlayerAddress_Docked_HasStation()
    {
        var resolver = SectorAddressTestFixture.WithSector(_context, sectorId: 1);
        var player = _context.CreateEntity();
        player.AddLocationContext(
            LocationState.Docked, stationId: 2, ServerNowMs);

        var address = resolver.PlayerAddress(player);

        Assert.That(
            address,
            Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)));
        Assert.That(
            address.HasStation,
            Is.True,
            "станция №2 Перекрёстка");
        Assert.That(
            address.IsNone,
            Is.False);
    }

    /// <summary>
    /// Мир без singleton'а сектора: адрес игрока в полёте — (0, 0), как у
    /// AddressOf. Здесь IsNone = true, в мире с сектором — false.
    /// </summary>
    [Test]
    public void PlayerAddress_InFlightInSandboxWorld_DegeneratesToNone()
    {
        // No sector singleton is created here, so the sector index falls back to 0 and a flying
        // player's address is the same as None.
        var resolver = new SectorAddressResolver(_context);
        var player = _context.CreateEntity();
        player.AddLocationContext(
            LocationState.InFlight, 0, ServerNowMs);

        var address = resolver.PlayerAddress(player);

        Assert.That(
            address,
            Is.EqualTo(StationAddress.None),
            "без singleton'а сектора адрес игрока в полёте — (0, 0)");
        Assert.That(
            address.IsNone,
            Is.True,
            "здесь IsNone true — в мире с сектором был бы false");
        // HasStation is false both here and in the sectored world, so it is the check that does
        // not depend on the world setup.
        Assert.That(
            address.HasStation,
            Is.False,
            "HasStation даёт один ответ в обоих мирах");
    }
}
