using NUnit.Framework;
using ALRALOR.Shared.Network;

// Защита ADR-0016 v1.1.
//
// Единственная обязанность ProtocolVersion после Wave 5 (Domain Consolidation
// Cutover 2026-10-25) — вычислять reason строку, которой Server отдаёт
// клиенту при mismatch. Любая регрессия здесь открывает путь для дрейфа:
// клиент на прошлой версии подключается молча или получает неинформативную
// ошибку без возможности диагностировать причину в логах сервера.
namespace ALRALOR.Shared.Tests.Network;

/// <summary>
/// Pins the reason strings the server sends a client whose protocol version differs from
/// ProtocolVersion.Current; the client relies on these exact ASCII values.
/// </summary>
[TestFixture]
public class ProtocolVersionTests
{
    /// <summary>
    /// Baseline protocol-версия импортируется из Shared. Здесь пинятся
    /// ASCII-литералы reason-строк на обеих границах mismatch.
    /// </summary>
    [Test]
    public void MismatchReasonsUnchanged()
    {
        // Current - 1 and Current + 1 are the two nearest mismatches, so one test covers both
        // sides of the boundary.
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current - 1), Is.EqualTo("protocol_too_old"));
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current + 1), Is.EqualTo("protocol_too_new"));
    }

    [Test]
    public void ResolveMismatchReason_ClientVersion26_ReturnsProtocolTooOld()
    {
        // A fixed old version keeps its "protocol_too_old" result even as Current grows, as long
        // as Current stays above 26.
        Assert.That(ProtocolVersion.ResolveMismatchReason(26), Is.EqualTo("protocol_too_old"));
    }

    [Test]
    public void ResolveMismatchReason_ClientVersion0_ReturnsProtocolTooOld()
    {
        // Zero is the lowest uint and must be classed as too old, not treated as unset or
        // matching.
        Assert.That(ProtocolVersion.ResolveMismatchReason(0), Is.EqualTo("protocol_too_old"));
    }

    [Test]
    public void ResolveMismatchReason_NextVersion_ReturnsProtocolTooNew()
    {
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current + 1), Is.EqualTo("protocol_too_new"));
    }

    [Test]
    public void ResolveMismatchReason_ClientVersionMatching_ReturnsEmpty()
    {
        // An exact match yields the empty string, so callers can read empty as "accept" and
        // anything else as a rejection reason.
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current), Is.EqualTo(string.Empty));
    }

    [Test]
    public void Handshake_NewClient_vs_OlderServer_ReturnsProtocolTooNew()
    {
        // A client newer than the server gets "protocol_too_new", the same result as any version
        // above Current.
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current + 1), Is.EqualTo("protocol_too_new"));
    }

    /// <summary>
    /// Защита инварианта handshake-screen error message (ADR-0016 v1.1):
    /// reason строка НЕ должна быть пустой при mismatch — клиент обязан
    /// увидеть что-то более информативное, чем пустой диалог.
    /// </summary>
    [Test]
    public void ResolveMismatchReason_AnyMismatch_NeverThrows_AlwaysNonEmpty()
    {
        // 0, прошлая версия, следующая версия, экзотик — все mismatch'и обязаны
        // получить какую-либо непустую строку.
        foreach (uint badVersion in new[] { 0u, ProtocolVersion.Current - 1, ProtocolVersion.Current + 1, 100u, uint.MaxValue })
        {
            // uint.MaxValue checks that the top of the range is rejected without overflow or
            // exception.
            Assert.That(
                ProtocolVersion.ResolveMismatchReason(badVersion),
                Is.Not.Empty,
                $"версия {badVersion} != Current({ProtocolVersion.Current}) обязана быть отвергнута");
        }

        // И Current — пустая строка.
        Assert.That(ProtocolVersion.ResolveMismatchReason(ProtocolVersion.Current), Is.EqualTo(string.Empty));
    }

    /// <summary>
    /// Regression-test: ResolveMismatchReason — pure function, никакого
    /// задней побочки (создания сущности), в отличие от удалённого
    /// MaybeSpawnResyncRequiredEntity.
    /// </summary>
    [Test]
    public void ResolveMismatchReason_IsPureFunction_NoEntityCreationSideEffect()
    {
        // В Shared (в отличие от Server/Client) невозможно держать фейковый
        // GameContext для проверки «entity не создана» — этот тест просто
        // убеждается что функция pure по интерфейсу: повторный вызов с тем
        // же входом даёт тот же результат.
        string reason1 = ProtocolVersion.ResolveMismatchReason(13u);
        // Calling twice with one input must give equal results; any hidden state between calls
        // would break this.
        string reason2 = ProtocolVersion.ResolveMismatchReason(13u);

        Assert.That(reason1, Is.EqualTo(reason2),
            "ResolveMismatchReason должна быть pure (no hidden state).");
        // И TooOld ASCII reason сохранён под защитой ADR-0016
        // (test MismatchReasonsUnchanged выше — здесь только sanity).
        Assert.That(reason1, Is.EqualTo("protocol_too_old"));
    }
}
