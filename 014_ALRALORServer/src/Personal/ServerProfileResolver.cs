namespace ALRALOR.Server.Personal;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ALRALOR.Server.Network;

/// <summary>
/// Режим запуска сервера — деталь ПРОЦЕССА, не игровой мир (ADR-0050, нынешний срез — TASK-18.9).
/// Он живёт в слое «Personal», отдельном Visual Studio-проекте (ADR-0027): пакет лампы ящика
/// (TASK-18.18) тянет как зависимость только проект по иерархии, а Personal-файлы остаются на
/// диске рядом — и любая ткань (лобби, SimulationMode, аттестация) просто не видит типов этого
/// проекта и отказаться от личного режима не может даже с умыслом.
///
/// На диск этот слой больше НЕ влияет: после поглощённого TASK-18.19 в проекте не осталось типов,
/// которые он пополнял бы. Когда за слоем будут типы UDP-бонда или эфемерных секретов, их добавит
/// СВОИМ проекторным файлом — не этим.
/// </summary>
public sealed record ServerProfileMode(
    ServerProfile Profile,
    string? StateFilePath,
    int ParentProcessId)
{
    /// <summary>
    /// Личный режим принимает ровно одного подключённого: параллельных миров пользователя не
    /// бывает, а проверка авторства каждого входящего пакета — два поиска словаря на пакет, плоха
    /// для лампы. Жёсткая верхняя граница, не умолчание: её нельзя ни сконфигурировать выше, ни
    /// даже выразить как значение конфигурации.
    /// </summary>
    public const int PersonalMaxConnections = 1;

    /// <summary>Профиль честно помечен? Метка отказывает со всем, что связано с личным режимом:</summary>
    public bool IsPersonal
        => Profile == ServerProfile.Personal;

    /// <summary>Привязка сокета: плоский локальный епископ только на петлевом адресе.</summary>
    public IPAddress? UdpBindAddress
        => IsPersonal ? IPAddress.Loopback : null;

    /// <summary>
    /// Предельное число одновременно подключённых епископов: в личном режиме — жёсткий закон
    /// (ADR-0003: <c>>= 1</c>); в публичной сборке играет configured, как и прежде.
    /// </summary>
    public int ResolveMaxConnections(int configured)
        => IsPersonal ? PersonalMaxConnections : configured;

    /// <summary>Все двери — самодостаточная игра: в публичном режиме игра задаёт в конфигурации.</summary>
    public bool ResolveGatesAllOpen(bool requested)
        => !IsPersonal && requested;

    /// <summary>
    /// Путь базового мира для режима полигона. Личный мир собирается внутри движка —
    /// внешний файл базового мира игра не принимает (ADR-0050).
    /// </summary>
    public string? ResolvePersonalBaselinePath(string? resolvedPath)
        => IsPersonal ? resolvedPath : null;

    /// <summary>
    /// Основа личного мира — «вчерашние ворота» (ADR-0006): снова справочники, разделяемые с
    /// публичной сборкой ссылкой, а не копией (как и у публичного личного мира). Обе
    /// внутренности — создание мира и выпуск символов грамот (ADR-0016) — остались под одной
    /// ловушкой, ОБЯЗАТЕЛЬНО собранной первой (иначе испрошенный диск готовился бы на О(миров)
    /// `new`; урок TASK-18.6).
    /// </summary>
    public T? ResolvePersonalWorldState<T>(Func<T> create) where T : class
    {
        // create runs only in personal mode, but a null delegate is rejected in both modes so a
        // missing factory shows up even on a shared server.
        ArgumentNullException.ThrowIfNull(create);

        return IsPersonal ? create() : null;
    }
}

/// <summary>
/// Чтение режима запуска. Личный режим — петлевой, плоский, на один WorldGate, отключаемый по
/// окну игры (ADR-0050) и со стойким состоянием (ADR-0019); до этих кусков приватный мир ещё не
/// готов автономно, поэтому режим запрашивают ЯВНО — и отказывают, с чем спутан: молчаливый
/// откат поднял бы против игрока открытый публичный сервер (ADR-0046: явный запрос публичного
/// режима — тоже ровно <c>shared</c>).
/// </summary>
public static class ServerProfileResolver
{
    public const string EnvProfile = "U2_SERVER_PROFILE";
    public const string ProfileArgPrefix = "--profile=";
    public const string StateFileArgPrefix = "--state-file=";
    public const string ParentPidArgPrefix = "--parent-pid=";

    public const string SharedProfileName = "shared";
    public const string PersonalProfileName = "personal";

    /// <summary>
    /// Источник режима — живой источник конфигурации <em>PROFILE</em>, не ящика
    /// (ADR-0019/0052 → ADR-0054; первоцель — аварийное закрытие заложника): снимок на старте
    /// заморозил бы режим процесса навсегда, а игре пользователя тем временем предписывается
    /// перестать быть залогом.
    /// </summary>
    public static ServerProfileMode Resolve(
        string[] args,
        Func<string>? defaultStatePath = null)
    {
        // A null args array is a caller error, not an absent profile; treating it as empty would
        // silently fall back to shared.
        ArgumentNullException.ThrowIfNull(args);

        // ПЕРВОЕ, до любого чтения рамки и любого байта ящика: явное имя профиля — и личный, и
        // shared без рамки. Битая или прочитанная мимо гейта рамка читалась бы к его отказу и
        // давала бы отказ вместо мира — личный-то вход и призван работать без грамоты.
        if (ResolveProfileName(args) == ServerProfile.Shared)
        {
            // Shared mode ignores --state-file and --parent-pid entirely, so a shared server never
            // creates or locks a state file.
            return new ServerProfileMode(ServerProfile.Shared, null, 0);
        }

        // Профиль личный. Одна грамота кладёт базу и аккаунты рядом с игрой; явный аргумент —
        // для полигона и отладки (ADR-0010). Неподъёмный путь файла — став самого приватного
        // мира (его замок и его приёмник не откроются), не пустота по умолчанию.
        var missing = new List<string>();

        // stateFilePath stays null only on the Blank branch, and that branch always ends in the
        // throw below, so a personal mode never carries a null path.
        string? stateFilePath = null;
        ArgumentPresence stateFilePresence
            = Classify(FindArgValue(args, StateFileArgPrefix), out string? rawStateFile);
        // "--state-file=" with nothing or only spaces after it is an error, not a request for the
        // default path.
        if (stateFilePresence == ArgumentPresence.Blank)
        {
            missing.Add("--state-file=<путь>");
        }
        else if (stateFilePresence == ArgumentPresence.Absent)
        {
            // Путь состояния — деталь ПРОЦЕССА, живущая ровно здесь: у АССЕМБЛИ мира пути нет
            // (ассембли занял бы замок, а SimulationAssemblyShape-запрос обязан оставаться
            // до-замочным). Он обязан быть рядом с ЗАМКОМ — каталог вывода ассембли: замок держит
            // только процесс сервера и в списке файлов записываемого каталога не живёт, а замок по
            // рамке живёт в ящике И В СОСЕДЕ (ADR-0037/ADR-0054) — база рядом с ЗАМКОМ ляжет
            // рядом с ящиком. Явный аргумент по-прежнему вправе указывать и базу полигона
            // (ADR-0010/ADR-0019).
            Func<string> statePathSource = defaultStatePath
                ?? (static () => PersonalStatePathResolver.ResolveDefault("default"));

            // The default path goes through the same normalization as an explicit one, so the lock
            // and any other reader agree on one full path.
            stateFilePath = StateFileLock.NormalizeStatePath(statePathSource());
        }
        else
        {
            // rawStateFile is non-null here because Classify returned Provided, which only happens
            // for a non-empty trimmed value.
            stateFilePath = StateFileLock.NormalizeStatePath(rawStateFile!);
        }

        ArgumentPresence parentPresence
            = Classify(FindArgValue(args, ParentPidArgPrefix), out string? rawParent);
        int parentPid = 0;
        // Absent, blank, non-numeric and non-positive values all count as missing; for example
        // "--parent-pid=0" or "--parent-pid=-5" is refused just like an absent argument.
        if (parentPresence != ArgumentPresence.Provided
            || !int.TryParse(rawParent, NumberStyles.Integer, CultureInfo.InvariantCulture, out parentPid)
            || parentPid <= 0)
        {
            // Без привязки к родительскому процессу сервер, переживший игру, займёт порт и файл
            // состояния; UDP-бонд и эфемерные секреты появятся вместе с советом инвариантов.
            missing.Add("--parent-pid=<номер процесса>");
        }

        // Both problems are collected before throwing so the caller sees every missing argument in
        // one message rather than one per start attempt.
        if (missing.Count > 0)
        {
            throw new PersonalStartupException(
                $"Профиль «{PersonalProfileName}» требует, чтобы игра задала: {string.Join(", ", missing)}. "
                + "Без пути файла состояния приватный мир некуда сохранять, без номера родительского процесса сервер переживёт игру сиротой и удержит порт и файл состояния.");
        }

        return new ServerProfileMode(ServerProfile.Personal, stateFilePath, parentPid);
    }

    /// <summary>
    /// Единственный вопрос режима: личный или публичный. До ящика (TASK-18.20/ADR-0052) вопрос
    /// был еще и «где рамка»; рамка осталась только у personal — аватары, что она кормила,
    /// живут на диске ИГРЫ (<c>data/avatars/</c>, TASK-18.21), и публичному залогу она попросту
    /// не нужна. Чтение рамки теперь — забота мира, и без закрытого гейта оно запрещено
    /// TypeLedger-запросом.
    /// </summary>
    private static ServerProfile ResolveProfileName(string[] args)
    {
        // Сначала аргумент, затем переменная окружения; без обоих — shared.
        ArgumentPresence argPresence = Classify(FindArgValue(args, ProfileArgPrefix), out string? rawArgument);
        // An empty argument aborts rather than falling through to the environment variable, so
        // "--profile=" can never quietly become shared.
        if (argPresence == ArgumentPresence.Blank)
        {
            throw BlankProfileSource("аргумент --profile=");
        }

        // The argument wins over the environment variable; the variable is read only when no
        // --profile= argument exists at all.
        if (argPresence == ArgumentPresence.Provided)
        {
            return ParseProfileName(rawArgument!, "аргумент --profile=");
        }

        ArgumentPresence envPresence = Classify(
            Environment.GetEnvironmentVariable(EnvProfile),
            out string? rawEnvironment);
        if (envPresence == ArgumentPresence.Blank)
        {
            throw BlankProfileSource($"переменная окружения {EnvProfile}");
        }

        if (envPresence == ArgumentPresence.Provided)
        {
            return ParseProfileName(rawEnvironment!, $"переменная окружения {EnvProfile}");
        }

        // Only when neither source exists at all does the mode default to shared; a blank or
        // unknown value in either source throws instead.
        return ServerProfile.Shared;
    }

    private static PersonalStartupException BlankProfileSource(string source)
        => new(
            $"Профиль сервера задан ({source}), но значение пустое. "
            + "Старт отменён: пустое значение означает, что запускающая сторона собиралась назвать "
            + $"профиль и не назвала, а молчаливый откат к «{SharedProfileName}» поднял бы ПУБЛИЧНЫЙ сервер — привязку "
            + $"на все интерфейсы, без секрета запуска — там, где просили приватный. Если публичный сервер и нужен, профиль не задают вовсе либо задают явно: {SharedProfileName}.");

    /// <summary>
    /// Returns the trimmed value, so "  personal " is Provided as "personal" and "   " is Blank;
    /// value is never null on return.
    /// </summary>
    private static ArgumentPresence Classify(string? raw, out string value)
    {
        if (raw is null)
        {
            value = string.Empty;
            return ArgumentPresence.Absent;
        }

        value = raw.Trim();
        return value.Length == 0
            ? ArgumentPresence.Blank
            : ArgumentPresence.Provided;
    }

    private static ServerProfile ParseProfileName(string raw, string source)
    {
        string value = raw.Trim();

        // Comparison ignores case, so "Personal" and "SHARED" are accepted; any other spelling
        // throws rather than guessing.
        if (string.Equals(value, SharedProfileName, StringComparison.OrdinalIgnoreCase))
        {
            return ServerProfile.Shared;
        }

        if (string.Equals(value, PersonalProfileName, StringComparison.OrdinalIgnoreCase))
        {
            return ServerProfile.Personal;
        }

        throw new PersonalStartupException(
            $"Профиль сервера «{value}» не распознан ({source}). Допустимые значения: {SharedProfileName}, {PersonalProfileName}. "
            + $"Старт отменён: молчаливый откат к «{SharedProfileName}» поднял бы публичный сервер там, где просили приватный.");
    }

    /// <summary>
    /// Последний аргумент побеждает — как любой читатель конфигурации; неверное число заставит
    /// проверку выше назвать маркер пропавшим и отказать.
    /// </summary>
    private static string? FindArgValue(string[] args, string prefix)
    {
        // Every matching argument overwrites the previous one, so with "--profile=personal
        // --profile=shared" the result is shared.
        string? value = null;
        foreach (string arg in args)
        {
            // The prefix match ignores case, so "--PROFILE=personal" is also read; null entries in
            // args are skipped instead of throwing.
            if (arg is not null && arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg[prefix.Length..];
            }
        }

        return value;
    }

    private enum ArgumentPresence
    {
        Absent,
        Blank,
        Provided,
    }
}
