namespace ALRALOR.Server.Personal;

using System;
using System.Linq;
using ALRALOR.Server.Config;

/// <summary>
/// Загрузка файла приватного мира по аргументу <c>--personal-baseline=&lt;путь&gt;</c>.
/// Файл разрешается относительно каталога контента; пустое значение аргумента —
/// ошибка запуска.
/// </summary>
public static class PersonalBaselinePathResolver
{
    public const string ArgumentPrefix = "--personal-baseline=";
    public const string DefaultFileName = "baseline-nachalo.json";

    /// <summary>
    /// Путь к файлу приватного мира: из последнего <c>--personal-baseline=&lt;путь&gt;</c>, а
    /// по умолчанию — <c>personal/baseline-nachalo.json</c> под каталогом контента.
    /// </summary>
    public static string Resolve(string[] args, WorldContentRoot root)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The last match wins and matching ignores case; a bare "--personal-baseline" with no '='
        // is also caught, so it is rejected rather than ignored.
        var selectorOption = args.LastOrDefault(value =>
            value.Equals("--personal-baseline", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase));
        if (selectorOption is null)
            return root.Resolve("personal/" + DefaultFileName);
        // The length check comes first because a bare flag is shorter than the prefix, and slicing
        // it would throw instead of giving this startup error.
        if (selectorOption.Length < ArgumentPrefix.Length
            || string.IsNullOrWhiteSpace(selectorOption[ArgumentPrefix.Length..]))
            throw new PersonalStartupException(
                "Аргумент --personal-baseline=<путь> задан с пустым значением.");
        return root.Resolve(selectorOption[ArgumentPrefix.Length..]);
    }
}

/// <summary>
/// Подбор свободного порта на loopback для сетевого приватного мира: номер назначает
/// операционная система, а занять его может кто-то другой, поэтому занятие повторяется
/// ограниченное число раз.
/// </summary>
public static class EphemeralPortProber
{
    /// <summary>
    /// Переменная окружения-переопределение числа попыток занять свободный порт.
    /// </summary>
    public const string EnvProbeAttempts = "U2_PERSONAL_PORT_PROBE_ATTEMPTS";

    public const int DefaultProbeAttempts = 8;

    /// <summary>
    /// Один выбор свободного номера TCP-порта: <see cref="System.Net.Sockets.TcpListener"/> получает
    /// порт от ядра, после чего пробный слушатель закрывается.
    /// </summary>
    public static int ProbeFreeTcpPort()
    {
        // Port 0 lets the kernel choose a free ephemeral port on loopback.
        var tcpProbe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        try
        {
            tcpProbe.Start();
            return ((System.Net.IPEndPoint)tcpProbe.LocalEndpoint).Port;
        }
        finally
        {
            // Stopping frees the number, so another process can take it before the caller binds;
            // BindWithRetry covers that race.
            tcpProbe.Stop();
        }
    }

    /// <summary>
    /// Один выбор свободного номера UDP-порта: <see cref="System.Net.Sockets.UdpClient"/> получает
    /// порт от ядра, после чего пробный сокет закрывается.
    /// </summary>
    public static int ProbeFreeUdpPort()
    {
        // UDP and TCP ports are separate spaces, so a free UDP number says nothing about the same
        // TCP number.
        using var udpProbe = new System.Net.Sockets.UdpClient(
            new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)udpProbe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Разрешённое число попыток занять свободный порт: номинальные
    /// <see cref="DefaultProbeAttempts"/> переопределяются переменной окружения
    /// <see cref="EnvProbeAttempts"/>, а значение, не разобранное как положительное целое,
    /// свёртывается к номинальному.
    /// </summary>
    public static int ResolveProbeAttempts()
        => EnvIntPolicy.ResolvePositive(EnvProbeAttempts, DefaultProbeAttempts);

    /// <summary>
    /// Ошибка запуска для постоянного отказа подъёма слушателя, который повтором не исправить.
    /// </summary>
    public static PersonalStartupException PermanentBindFailure(string subject, Exception cause)
        => new(
            $"Не удалось поднять «{subject}», и повторные попытки здесь не помогут: операционная " +
            $"система ответила «{cause.Message}». Это НЕ занятый порт и не гонка за номером — " +
            $"менять {EnvProbeAttempts} бесполезно. Приватный мир не открыт.",
            cause);

    /// <summary>
    /// Выбирает номер через <paramref name="probe"/> и пытается занять его через
    /// <paramref name="tryBind"/>, не более <paramref name="attempts"/> раз; если каждый номер
    /// оказался занят, запуск приватного мира отменяется.
    /// </summary>
    public static int BindWithRetry(
        Func<int> probe,
        Func<int, bool> tryBind,
        int attempts,
        string subject)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(tryBind);
        // Zero or fewer attempts would skip the loop and end in the "every number was taken"
        // error, which would mislead.
        if (attempts <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(attempts), attempts, "число попыток пробы порта обязано быть положительным");
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // Each attempt asks for a fresh number rather than retrying the one that was just
            // lost.
            var port = probe();
            // Only a false result is retried; an exception from tryBind propagates at once without
            // using the remaining attempts.
            if (tryBind(port)) return port;
        }
        throw new PersonalStartupException(
            $"Не удалось занять свободный порт для «{subject}» за {attempts} попыт(ок): каждый " +
            "выбранный номер успевал занять другой процесс. Старт приватного мира отменён — увеличьте " +
            $"{EnvProbeAttempts}, если это повторяется.");
    }
}
