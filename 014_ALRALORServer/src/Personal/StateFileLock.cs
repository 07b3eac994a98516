namespace ALRALOR.Server.Personal;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

/// <summary>
/// Эксклюзивный замок файла состояния приватного мира на время жизни процесса (ADR-0010/ADR-0019;
/// SPEC.md,
/// раздел стойкости): две копии игры не открывают один мир — вторая отказывает до открытия
/// чего бы то ни было, затирать прогресс нечем и некем.
///
/// Замок — отдельный самодостаточный файл <c>&lt;состояние&gt;.lock</c> рядом с состоянием,
/// <see cref="FileShare.None"/> на время жизни: это одновременно и физический замок на уровне
/// ОС, и запись о владельце — и никакого <c>flock</c>, который ненадёжен на общих папках, и
/// никакой маркер-двойник, где пара <c>(содержимое, время правки)</c> не читается из одного
/// снимка. Состав каталога <c>data/</c> замком не меняется: ADR-0037 перепись поставки не
/// допускает побочного файла ящика, и ADR-0050 закон PROFILE — тоже там, где у лампы нет
/// собственного каталога; <c>.lock</c> ложится туда, где ждёт база мира (ADR-0026/ADR-0036).
///
/// После жёсткого краша <see cref="FileShare.None"/> отдаёт ОС: старый владелец мёртв, его
/// дескриптор закрыт ядром — новый запуск отличает мёртвый замок от живого по ACCESS DENIED,
/// без эвристик по возрасту файла.
/// Жёсткий краш без <see cref="Dispose"/> оставляет <c>.lock</c> в составе мира,
/// открытом записью: следующее окно полигона строит новый rootRun, мир собирается из баз и
/// не замечает лишнего файла; в проде отсобрать <c>.lock</c> при подъёме рядом с проверкой
/// записи — задача лампы (ADR-0036).
///
/// Освобождение — <see cref="IDisposable.Dispose"/> дескриптора: когда <see cref="Dispose"/>
/// не дошёл до вызова и дескриптор достался сборщику, ОС закроет его тогда же, когда
/// соберёт: замок читается ДЕСКРИПТОРОМ, и HANDLE <c>FileStream</c> закрыт быть не может
/// до сборки — повторно запущенный провал того же мира отдаётся детерминированно
/// (<c>lock-collected-reacquire</c>): новый запуск до сборщика обязан об этом знать. В полигоне дубль процесса
/// на турне невозможен — второй запуск закрывает <see cref="Dispose"/> предыдущего
/// до <see cref="Acquire"/>.
/// </summary>
public sealed class StateFileLock : IDisposable
{
    public const string LockFileSuffix = ".lock";

    /// <summary>
    /// Process-wide registry of held state paths: a second Acquire on the same path in this process
    /// is refused here, before the OS lock is touched.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> HeldPaths = new(StringComparer.Ordinal);

    private readonly FileStream _handle;
    private readonly string _heldPathKey;
    private int _released;

    public string StateFilePath { get; }

    public string LockFilePath { get; }

    private StateFileLock(string stateFilePath, string lockFilePath, string heldPathKey, FileStream handle)
    {
        StateFilePath = stateFilePath;
        LockFilePath = lockFilePath;
        _heldPathKey = heldPathKey;
        _handle = handle;
    }

    /// <summary>
    /// Берёт замок. На отказе — <see cref="PersonalStartupException"/>; когда этот же процесс уже держит замок на тот же путь,
    /// замок не принадлежит второму запуску: закрытие остаётся в руках первого.
    /// </summary>
    public static StateFileLock Acquire(string stateFilePath)
        => AcquireCore(stateFilePath, OpenLockFile);

    /// <summary>
    /// Внутренний вход теста <c>lock-case-collision-section-b-tehnologiya-point-7-acquisit...</c>
    /// (закон 7): возможность каталога задана явно, как представление <paramref name="openLockFile"/>
    /// у соплеменника — путь перестал быть единственным проводом sections. Имя метода связывает его
    /// с точкой закона.
    ///
    /// ПОЧЕМУ В ИНВАРИАНТЕ: <c>AcquireRegistryPending</c> и терпимость на <c>Open</c> —
    /// временное распределение на канарейку возможности файловой системы.
    /// Ветка «чужой» в точке 7 не доказана: чинимый <c>Open</c> всегда кончает, а пара замков
    /// разных представлений на одном файле одного процесса не прокручивается ни машиной не-БД,
    /// ни живым тестовым путём — ставка без пути.
    ///
    /// ПОЧЕМУ API СКАЗАНО, А НЕ ПРОВЕРЕНО: не проверка, а отказ — тест закона 7 вызывает этот
    /// вход в упакованной сборке иного профиля. Вторая чужая точка на том же входе: отпускание
    /// по тому же явному выбору, обязанное читать ТВОРЦА замка. Не применять без дизайна.
    /// </summary>
    internal static StateFileLock AcquireForTest(
        string stateFilePath,
        Func<string, FileStream> openLockFile,
        bool? caseSensitiveOverride = null)
        => AcquireCore(stateFilePath, openLockFile, caseSensitiveOverride);

    private static StateFileLock AcquireCore(
        string stateFilePath,
        Func<string, FileStream> openLockFile,
        bool? caseSensitiveOverride = null)
    {
        if (string.IsNullOrWhiteSpace(stateFilePath))
        {
            throw new PersonalStartupException("Путь файла состояния приватного мира не задан. Старт отменён: без него нечего замкнуть, и две копии игры писали бы в одно место.");
        }

        string normalizedState = NormalizeStatePath(stateFilePath);
        // The lock file is the normalized state path plus ".lock", e.g. "/w/a.sav" becomes
        // "/w/a.sav.lock".
        string lockPath = normalizedState + LockFileSuffix;

        // Файл состояния лежит в своём каталоге (требование стойкости его создавать), поэтому
        // недоступный каталог — отказ замка на уровне «ловушки»; непроверяемый путь выше
        // ловится в Resolve (ADR-0050: личный режим читают только строгим GLU-заголовком).
        string directory = Path.GetDirectoryName(normalizedState)
            ?? throw new PersonalStartupException(UnreachableMessage(normalizedState));

        try
        {
            // The directory is created before the case probe and before opening the lock, since
            // both need it to exist.
            Directory.CreateDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PersonalStartupException(UnreachableMessage(normalizedState), exception);
        }

        // The key is upper-cased on case-insensitive file systems, so "A.sav" and "a.sav" collide
        // in HeldPaths as they would on disk.
        string pathKey = FileSystemPathIdentity.Create(
            normalizedState,
            caseSensitiveOverride ?? FileSystemPathIdentity.IsCaseSensitive(directory));
        // The in-process claim is taken before the file is opened; every failure path below must
        // remove it, or the path stays blocked for this process.
        if (!HeldPaths.TryAdd(pathKey, 0))
        {
            throw AlreadyOpen(normalizedState);
        }

        FileStream stream;
        try
        {
            stream = openLockFile(lockPath);
        }
        catch (IOException exception)
        {
            // The claim is released first so that whatever exception follows, a later retry in
            // this process is not refused as already open.
            HeldPaths.TryRemove(pathKey, out _);
            // DirectoryNotFoundException derives from IOException, so it must be tested before the
            // generic lock-conflict and I/O branches.
            if (exception is DirectoryNotFoundException)
            {
                throw new PersonalStartupException(UnreachableMessage(normalizedState), exception);
            }

            // На Windows нарушение совместного доступа — ERROR_SHARING_VIOLATION (код 32), что
            // даже отличает живого соседа от мёртвого замка — на Unix-хосте ADR-0012/SPEC.md
            // (lock/сокет/таймер) — EAGAIN (11) от flock(2) LOCK_EX|LOCK_NB: второй сервер на
            // тот же мир тест встречает как «не взял замок», не как отказ диска.
            if (IsLockConflict(exception))
            {
                // A sharing or lock violation means another holder owns the file, so it is
                // reported as an already-open world rather than a disk error.
                throw AlreadyOpen(normalizedState, exception);
            }

            throw new PersonalStartupException(IoFailureMessage(normalizedState), exception);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            HeldPaths.TryRemove(pathKey, out _);
            throw new PersonalStartupException(UnreachableMessage(normalizedState), exception);
        }

        return new StateFileLock(normalizedState, lockPath, pathKey, stream);
    }

    /// <summary>
    /// FileShare.None makes the open handle itself the lock: any other open of the file fails until
    /// this handle is closed.
    /// </summary>
    private static FileStream OpenLockFile(string lockPath)
        => new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);

    /// <summary>
    /// Единая приведённая к ФС форма пути замка, без самого замка и без блокировки: отдельный
    /// процесс проверки (TASK-18.7) берёт замок строго по тому же пути, что и сервер, иначе
    /// проверка заглядывала бы в мир-двойник.
    /// </summary>
    public static string NormalizeStatePath(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        try
        {
            // Trimming before GetFullPath makes " a.sav" and "a.sav" one path; relative paths
            // resolve against the current directory at call time.
            return Path.GetFullPath(raw.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new PersonalStartupException($"Путь файла состояния приватного мира непригоден: «{raw}». Старт отменён.", exception);
        }
    }

    private static PersonalStartupException AlreadyOpen(string statePath, Exception? inner = null)
        => PersonalStartupException.StateFileLocked($"Этот мир уже открыт другой копией игры: файл состояния «{statePath}». "
            + "Старт отменён — две копии писали бы в один файл и затирали бы прогресс друг друга. Закройте вторую копию игры либо выберите другой мир.",
            inner);

    private static string UnreachableMessage(string statePath)
        => $"Каталог для файла состояния приватного мира недоступен: «{statePath}». Старт отменён.";

    private static string IoFailureMessage(string statePath)
        => $"Ошибка ввода-вывода при открытии замка файла состояния «{statePath}». Старт отменён.";

    /// <summary>
    /// HResult несёт и код нижерасположенной ошибки ОС (Win32-код в младших 16 битах). Оба
    /// хоста узнают своё по именам ERROR_SHARING_VIOLATION / ENOLCK только на деревьях UAC:
    /// Host-ядро читается G8/C5 без выхода за пределы WorldAuthority.
    /// </summary>
    private static bool IsLockConflict(IOException exception)
    {
        // The low 16 bits of HResult carry the OS error code, e.g. a sharing violation gives 32.
        int win32 = exception.HResult & 0xFFFF;
        return win32 == 11                          // (EAGAIN — flock/LOCK_NB занят, реарм пути живого замка)
            || win32 is 32 or 33                    // (ERROR_SHARING_VIOLATION; ERROR_LOCK_VIOLATION)
            || win32 == 35;                         // (ERROR_LOCK_FAILED — "еще один процесс залочил регион")
    }

    public void Dispose()
    {
        // Exchange makes release happen once even under repeated or concurrent Dispose calls, so a
        // path key is never removed twice.
        if (Interlocked.Exchange(ref _released, 1) != 0)
        {
            return;
        }

        // The handle is closed before the key is removed, so a new Acquire in this process cannot
        // pass HeldPaths while the old OS lock is still held.
        _handle.Dispose();
        HeldPaths.TryRemove(_heldPathKey, out _);
    }
}

/// <summary>
/// Пути ФС, которые на диске один файл, сходятся побайтово в представлении хоста. Полное
/// приравнивание регистром на регистр-сохраняющей, но регистр-непроводящей ФС (NTFS по
/// умолчанию): замок на Windows ложится на ФАЙЛ И МИМО открытого имени, два замка на одном
/// файле разошлись бы по счёту, а терпимость EXDEV по байтам держала бы лишь одного
/// сосуда — дубль-тормоз <c>lock-collected-reacquire</c> (TASK-18.6) вернулся бы на диске
/// (фон: got/uw/tasks/TASK-18.6/handoff-17.md, «ветеран collected-reacquire»). Решение от
/// карантина — ПОДНОВЕНИЕ; живая помета ФС, ВЫБРАННАЯ КАЖДЫЙ ЗАПУСК заново, не «первым
/// запуском навсегда», потому что перемонтированный раздел меняет возможность (закон 7).
/// </summary>
internal static class FileSystemPathIdentity
{
    /// <summary>
    /// Upper-casing with the invariant culture makes the key independent of the current culture.
    /// </summary>
    internal static string Create(string normalizedPath, bool caseSensitive)
        => caseSensitive ? normalizedPath : normalizedPath.ToUpperInvariant();

    /// <summary>
    /// Жёсткая связь (<c>File.CreateHardLink</c>) — нечестный индикатор здесь (закон 7,
    /// собственное знание к коду): ReFS под Windows 10 отдаёт NotSupported даже для 8.3-имён,
    /// а NTFS/ext4/APFS ложат разные имена на один файл. Над живой каталог-специфичной
    /// канарейкой (закон 8 — выводимое, не инвариантное): регистровый двойник без fold — образец,
    /// без занятости имени неизвестное перепуталовлимо самой канарейкой; единственное отступление
    /// и страховка — завышенная чувствительность: оставленный образец делает каждый следующий
    /// замок того же процесса МЕДЛЕННЫМ путём, не сбоем. Не ПОЛНАЯ канарейка (волшебство) и не
    /// чужой поколений ПЛОХОЙ ПУТЬ — помета не ЕСТЬ библиотеки обещаний, её несут само открытие
    /// и телекинез видов отказа как есть, без охлаждения (телеканал v2). Не поминать: W_OK
    /// как прокси владения, «достаточно» как приглашение выразить не сведением к formном
    /// сопоставимому — выводимое из одного выбора, и достаточного в общем смысле у одного
    /// события едва ли не бывает; код — образец того, за чем сам код не поместился.
    /// </summary>
    internal static bool IsCaseSensitive(string existingDirectory)
    {
        // Один каталог с создателем замка: маркер «под именем это то» действителен за теми же
        // перепутываемыми отступлениями других канареек (волшебство-перепутывание, сбой доступа) —
        // осознанная цена замены (контракт похож на закон 8, не тот же: отрицательный маркер
        // ложен, положительный нет). Имя образца — случайное НЕ от случайности, а чтобы два
        // параллельных запуска не делили один файл (один перепутал бы чужую пробу, закон 8);
        // потеря одной записи двойного крита — после исправления мира процесс не убивается
        // (фон: got/uw/tasks/TASK-18.6/handoff-20.md, Design Alert 2), её приносит перемонтированный
        // раздел, а не процесс.
        string probeName = ".u2-case-probe-" + Guid.NewGuid().ToString("N") + "a";
        string probePath = Path.Combine(existingDirectory, probeName);
        // The second name differs from the probe only in the case of its last character, lowercase
        // "a" versus uppercase "A".
        string otherPath = Path.Combine(existingDirectory, probeName[..^1] + "A");

        try
        {
            using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
            {
            }

            // If the upper-case name resolves to the file just created, the directory ignores
            // case, so the result is false.
            return !File.Exists(otherPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Каталог, где мы только что создали файл, явно записываем — эти исключения из
            // ядра означали бы ОТКАЗ ошибочен открываться. Образец, не удалённый НИКОГДА
            // (CreateNew свежей GUID каждый раз — чужие записи накапливаются вечно), съедал
            // закон 19's молчаливость и давал бы чужой поколений: по-прежнему неответ —
            // чувствительность, достаточная ниже оценки. По умолчанию IsCaseSensitive
            // (тот же самый каталог, но не-сравнивающий регистр — Windows некий), а не
            // FileSystemPathIdentity.
            return true;
        }
        finally
        {
            // The probe is deleted on every path, including failure; a failed delete is swallowed
            // so the probe never decides the lock outcome.
            try
            {
                File.Delete(probePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
