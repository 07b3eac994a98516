using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NUnit.Framework;
using ALRALOR.Shared.Network;

namespace ALRALOR.Shared.Tests.Network;

/// <summary>
/// Гейт: живые пины номера протокола в документах двигаются синхронно с константой
/// <c>ProtocolVersion.Current</c>, а версия клиента на Unity-стороне выведена из константы.
///
/// <para>Перечень файлов с живыми пинами задан явно (<see cref="LivePinFile"/>), а не найден поиском по дереву.
/// Гейт видит пин только в известных ему формах (<see cref="LivePinForms"/>); строка с датой или ключом записи
/// журнала считается исторической (<see cref="IsHistoricalRecord"/>) и пином не является.</para>
///
/// <para>Обратный гейт <see cref="NoLivePins_OutsideDeclaredInventory"/> валит за живой пин в файле
/// ВНЕ перечня: протокол двинут, а такой пин нет — и регресс безмолвен.</para>
///
/// <para><b>Часть B — производное Unity-стороны.</b> Версия клиента записана в <c>NetworkConfig.cs</c>
/// (два инициализатора), в сериализованном <c>NetworkConfig.asset</c> и в <c>ProjectSettings.asset</c>
/// (<c>bundleVersion</c>). <c>bundleVersion</c> обязан иметь вид <i>0.&lt;протокол&gt;.&lt;патч&gt;</i>,
/// а версия клиента — <c>bundleVersion</c> плюс суффикс сборки <see cref="ClientVersionSuffix"/>.</para>
///
/// <para><b>Часть C — Unity-зеркало схемы.</b> Зеркало <c>Ecs.cs</c> несёт в первой строке SHA-256 схемы
/// <c>ecs.proto</c>, посчитанный по нормализованным окончаниям строк, и объявляет каждый тип схемы.</para>
/// </summary>
[TestFixture]
public class ProtocolPinGateTests
{
    /// <summary>Сколько файлов несут живые пины номера протокола сейчас.</summary>
    private const int DeclaredFileCount = 13;

    /// <summary>Сколько живых пинов номера протокола объявлено в целом — суммарное число мест к проверке.</summary>
    private const int DeclaredPinCount = 24;

    /// <summary>Суффикс сборки, который версия клиента несёт после <c>bundleVersion</c>.</summary>
    private const string ClientVersionSuffix = "-unity-mvp0";

    private const string NetworkConfigSourcePath = "src/clients/unity/Assets/_Project/Scripts/Network/NetworkConfig.cs";
    private const string NetworkConfigAssetPath = "src/clients/unity/Assets/_Project/Configs/Network/Resources/NetworkConfig.asset";
    private const string ProjectSettingsPath = "src/clients/unity/ProjectSettings/ProjectSettings.asset";

    /// <summary>Инициализаторов <c>clientVersion</c> в исходнике конфига: объявление поля и сброс к дефолту.</summary>
    private const int ClientVersionInitializerCount = 2;

    private const string ProtoSourcePath = "src/shared/Proto/ecs.proto";
    private const string UnityMirrorPath = "src/clients/unity/Assets/_Project/Scripts/Network/Proto/Generated/Ecs.cs";
    private const string HashHeaderPrefix = "// proto-source-sha256: ";

    private const byte CarriageReturn = 13;
    private const byte LineFeed = 10;

    /// <summary>Порог разбора схемы: ниже текущего счёта типов в ecs.proto, чтобы регресс разбора
    /// или зачистка схемы не проскочили мимо сверки как на пустом списке.</summary>
    private const int ProtoTypeSanityFloor = 40;

#pragma warning disable format
    /// <summary>Формы, в которых записан живой пин номера протокола. Номер — первая группа захвата.</summary>
    private static readonly Regex LiveFormCurrentNow = new(@"`ProtocolVersion\.Current`.{0,130}?сейчас\s+(\d+)", RegexOptions.Compiled);
    private static readonly Regex LiveFormCurrentEquals = new(@"`ProtocolVersion\.Current`\s*=\s*(\d+)", RegexOptions.Compiled);
    private static readonly Regex LiveFormNumberWithOwner = new(@"протокол\s+(\d+)\s*—\s*`src/shared/Network/ProtocolVersion\.cs`", RegexOptions.Compiled);
    private static readonly Regex LiveFormStackTableRow = new(@"Protobuf\s*\(протокол\s+(\d+)\)", RegexOptions.Compiled);

    private static readonly Regex[] LivePinForms =
    [
        LiveFormCurrentNow, LiveFormCurrentEquals, LiveFormNumberWithOwner, LiveFormStackTableRow,
    ];

    /// <summary>Доисторическая запись: строка несёт дату — то есть она про переход, а не про текущий протокол.</summary>
    private static readonly Regex HistoricalFormDated = new(@"\b20\d\d-\d\d\b", RegexOptions.Compiled);

    /// <summary>Запись журнала событий (<c>**#NN** …</c>) — исторический факт о выполненных шагах, не живой пин.</summary>
    private static readonly Regex HistoricalFormPrKeyed =
        new(@"^\s*[-*>]?\s*\*\*#\d+\*\*", RegexOptions.Compiled);

    /// <summary>Все формы исторической записи: строка, совпавшая с любой из них, живых пинов не несёт.</summary>
    private static readonly Regex[] HistoricalRecordForms =
        [HistoricalFormDated, HistoricalFormPrKeyed];

    /// <summary>Инициализатор <c>clientVersion</c> в исходнике конфига. Значение захватывается;
    /// внутри @-литерала <c>"</c> удваивается.</summary>
    private static readonly Regex ClientVersionInitializer =
        new(@"clientVersion\s*=\s*""([^""]*)""", RegexOptions.Compiled);

    /// <summary>Поле <c>clientVersion</c> сериализованного актива.</summary>
    private static readonly Regex AssetClientVersion =
        new(@"^\s*clientVersion:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Поле <c>bundleVersion</c> в <c>ProjectSettings.asset</c>.</summary>
    private static readonly Regex AssetBundleVersion =
        new(@"^\s*bundleVersion:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Объявление типа в схеме <c>ecs.proto</c>. Сверка полноты зеркала двумя множествами —
    /// без хардкода имён: новый тип в схеме и отсутствие его в зеркале поймается сам собой.</summary>
    private static readonly Regex ProtoTypeDecl =
        new(@"^\s*(?:message|enum)\s+(\w+)\s*\{", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Объявление типа в зеркале: partial-класс-сообщение или enum — префикс <c>public</c> обязателен.</summary>
    private static readonly Regex MirrorTypeDecl =
        new(@"^\s*public\s+(?:sealed\s+partial\s+class|enum)\s+(\w+)\b", RegexOptions.Multiline | RegexOptions.Compiled);
#pragma warning restore format

    /// <summary>Перечень живых пинов: файл → сколько мест в нём сейчас обязаны жить пины.
    /// Расхождение ЛЮБОЙ из записей валит гейт.</summary>
    private static readonly LivePinFile[] DeclaredLivePinFiles =
    [
        new(".claude/rules/client-unity.md", ExpectedPins: 1),
        new(".memory-bank/activeContext.md", ExpectedPins: 1),
        new(".memory-bank/progress.md", ExpectedPins: 2),
        new(".memory-bank/techContext.md", ExpectedPins: 2),
        new("docs/INDEX.md", ExpectedPins: 2),
        new("docs/u2_master_prompt.md", ExpectedPins: 2),
        new("docs/specs/spec_mvp0_checklist.md", ExpectedPins: 2),
        new("docs/specs/spec_mvp0_sprint_plan.md", ExpectedPins: 1),
        new("docs/specs/spec_mvp_roadmap.md", ExpectedPins: 3),
        new("docs/specs/server/spec_player_session_state_v0_1.md", ExpectedPins: 1),
        new("docs/specs/tech/spec_unity_mvp0_network_layer.md", ExpectedPins: 3),
        new("docs/specs/tech/spec_unity_tech_stack.md", ExpectedPins: 3),
        new("src/clients/unity/README.md", ExpectedPins: 1),
    ];

    /// <summary>Корни обратного гейта — ровно те, из которых сложился перечень живых пинов.</summary>
    private static readonly string[] ScannedDocRoots =
        [".memory-bank", ".claude/rules", "docs"];

    /// <summary>Каталоги, которые обратный гейт пропускает: их записи исторические.
    /// Пути — прямой слеш, от корня репозитория, точное совпадение либо префикс
    /// с косой чертой на границе (соседний каталог того же имени не подпадает).</summary>
    private static readonly string[] ScanSkipRoots =
    [
        "docs/archive",
        "docs/plans",
        "docs/handoffs",
        "docs/baselines",
    ];

    /// <summary>Файлы сверх каталогов корней, которые обратный гейт тоже просматривает.</summary>
    private static readonly string[] ScannedExtraFiles =
        ["src/clients/unity/README.md"];

    /// <summary>
    /// The path is split on '/' and recombined so relative paths written with forward slashes work
    /// with the platform separator.
    /// </summary>
    private static string Absolute(string relativePath) =>
        Path.Combine(SectorTestPaths.RepoRoot(), Path.Combine(relativePath.Split('/')));

    private static string[] ReadRepoLines(string relativePath)
    {
        var absolute = Absolute(relativePath);
        // A missing file fails with a message rather than an exception from File.ReadAllLines, so
        // the broken inventory path is named.
        if (!File.Exists(absolute))
        {
            Assert.Fail("Не найден файл по ожидаемому пути: " + absolute + ". Документ переехал/переименован " +
                        "либо дерево выкачано не полностью. Почини путь в перечне гейта (или checkout) — но НЕ удаляй " +
                        "запись: без неё живой пин номера протокола перестаёт держаться тестом.");
        }

        return File.ReadAllLines(absolute);
    }

    private static bool IsHistoricalRecord(string line) =>
        HistoricalRecordForms.Any(form => form.IsMatch(line));

    private static FoundPin[] FindLivePins(string[] lines)
    {
        var pins = new List<FoundPin>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // The historical check runs on the whole line before any form is tried, so a line with
            // a date or a journal key never contributes a pin, even if it also holds a live form.
            if (IsHistoricalRecord(line)) continue;

            foreach (var form in LivePinForms)
            {
                // Every match of every form counts, so one line can yield several pins, and a line
                // matched by two forms is counted twice. ExpectedPins counts matches, not lines.
                foreach (Match match in form.Matches(line))
                {
                    // The text is trimmed and capped at 160 characters plus an ellipsis only for
                    // the failure message; the captured number comes from the untrimmed line.
                    var text = line.Trim();
                    // Line numbers are 1-based so they match what an editor shows.
                    pins.Add(new FoundPin(index + 1, match.Groups[1].Value,
                        text.Length <= 160 ? text : text.Substring(0, 160) + "…"));
                }
            }
        }

        return pins.ToArray();
    }

    private static string[] EnumerateScannedDocs()
    {
        var root = SectorTestPaths.RepoRoot();
        var result = new List<string>(ScannedExtraFiles);
        foreach (var scannedRoot in ScannedDocRoots)
        {
            var directory = Path.Combine(root, Path.Combine(scannedRoot.Split('/')));
            // A missing root fails the test instead of being skipped, because skipping it would
            // shrink the scan while the test still passed.
            if (!Directory.Exists(directory))
            {
                Assert.Fail("Каталог обзорного прохода не найден: " + directory + ". Раскладка репозитория " +
                            "изменилась — почини перечень ScannedDocRoots, иначе обратный гейт перестаёт видеть " +
                            "часть дерева и молча зеленеет.");
            }

            foreach (var path in Directory.EnumerateFiles(directory, "*.md", SearchOption.AllDirectories))
            {
                // Paths are made relative and use forward slashes so they compare ordinally with
                // ScanSkipRoots and the declared inventory on any OS.
                var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
                // Skip roots are tested as an exact match or as a prefix ending in "/", so
                // "docs/plans" does not also skip a sibling such as "docs/plansX".
                if (!ScanSkipRoots.Any(skip => relative.Equals(skip, StringComparison.Ordinal) ||
                                               relative.StartsWith(skip + "/", StringComparison.Ordinal)))
                    result.Add(relative);
            }
        }

        // ScannedExtraFiles can overlap a scanned root; Distinct removes the duplicate, and the
        // ordinal sort keeps the failure list in a fixed order.
        return result.Distinct().OrderBy(path => path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Каждый живой пин номера протокола в перечне обязан содержать номер текущей версии,
    /// а число пинов в файле — совпадать с объявленным.</summary>
    [Category("LeftOut")]
    [Test]
    [TestCaseSource(nameof(DeclaredLivePinFiles))]
    [Description("Каждый живой пин номера протокола несёт ProtocolVersion.Current (#U2-pja2t.24).")]
    public void LivePins_HoldCurrentProtocolVersion(LivePinFile declared)
    {
        // The invariant culture keeps the expected number as plain digits, so it compares
        // textually with the captured group.
        var expected = ProtocolVersion.Current.ToString(CultureInfo.InvariantCulture);
        var lines = ReadRepoLines(declared.RelativePath);
        var pins = FindLivePins(lines);

        // Assert.Multiple reports the count mismatch and every wrong pin in one run instead of
        // stopping at the first failure.
        Assert.Multiple(() =>
        {
            Assert.That(pins.Length, Is.EqualTo(declared.ExpectedPins),
                $"В «{declared.RelativePath}» найдено {pins.Length} живых пинов номера протокола, " +
                $"объявлено {declared.ExpectedPins}. Найдено: " +
                $"[{string.Join("; ", pins.Select(pin => $"строка {pin.Line} → {pin.Value}"))}]. " +
                "Либо пин добавили/удалили — обнови число в DeclaredLivePinFiles И пин DeclaredPinCount; " +
                "либо живой пин переписан формой, которой гейт не знает — заведи форму в LivePinForms. " +
                "Просто подогнать число под факт нельзя: тогда невидимая гейту форма перестанет держаться вовсе.");

            foreach (var pin in pins)
            {
                Assert.That(pin.Value, Is.EqualTo(expected),
                    $"Живой пин в «{declared.RelativePath}», строка {pin.Line}, несёт номер {pin.Value}, " +
                    $"а ProtocolVersion.Current = {expected}. Бамп протокола двигает " +
                    "живые пины СИНХРОННО с константой: приведи пин к текущему значению. Строка: " + pin.Text);
            }
        });
    }

    /// <summary>Перечень пинов несущий: число файлов и суммарный счёт пинов закреплены.
    /// Убрать запись БЕЗ правки пина значит снять с файла всякий гейт: тест жёстко фиксирует ОБА счёта, чтобы это было
    /// осознанным решением, а не молчаливым.</summary>
    [Test]
    [Description("Перечень живых пинов несущий: его размер и сумма пинов закреплены (#U2-pja2t.24).")]
    public void DeclaredInventory_IsLoadBearing()
    {
        var files = DeclaredLivePinFiles.Length;
        var pins = DeclaredLivePinFiles.Sum(file => file.ExpectedPins);

        Assert.Multiple(() =>
        {
            Assert.That(files, Is.EqualTo(DeclaredFileCount),
                $"В перечне живых пинов {files} файлов, закреплено {DeclaredFileCount}. Запись " +
                "добавлена или УДАЛЕНА. Удаление записи снимает с файла всякую проверку — это делается " +
                "осознанно, вместе с правкой этого пина, а не мимоходом.");
            Assert.That(pins, Is.EqualTo(DeclaredPinCount),
                $"Суммарно в перечне {pins} живых пинов, закреплено {DeclaredPinCount}. " +
                "Число мест изменилось — сверь состав с записью журнала `docs/INDEX.md` и обнови этот пин осознанно.");
        });
    }

    /// <summary>Обратный гейт: ловит живой пин в просматриваемом документе, которого нет в перечне, —
    /// такой пин бамп протокола оставил бы на месте молча.</summary>
    [Category("LeftOut")]
    [Test]
    [Description("Живых пинов вне объявленного перечня нет — обратный гейт (#U2-pja2t.24).")]
    public void NoLivePins_OutsideDeclaredInventory()
    {
        var declared = DeclaredLivePinFiles.Select(file => file.RelativePath)
            .ToHashSet(StringComparer.Ordinal);

        var undeclared = new List<string>();
        foreach (var relative in EnumerateScannedDocs())
        {
            // Declared files are skipped here because LivePins_HoldCurrentProtocolVersion already
            // checks them.
            if (declared.Contains(relative)) continue;
            // ReadRepoLines can only fail on files that were just listed, so here it fails only if
            // a file disappears during the scan.
            var pins = FindLivePins(ReadRepoLines(relative));
            if (pins.Length > 0)
                undeclared.Add(relative + ": [" + string.Join("; ",
                    pins.Select(pin => $"строка {pin.Line} → {pin.Value}")) + "]");
        }

        Assert.That(undeclared, Is.Empty,
            $"Живые пины номера протокола найдены в файлах вне перечня DeclaredLivePinFiles" +
            $": {string.Join(" | ", undeclared)}. Либо запись из перечня удалили — верни её; " +
            $"либо документ завёл новый живой пин — внеси файл в перечень " +
            $"(и обнови DeclaredFileCount / DeclaredPinCount), чтобы бамп протокола двигал и его. " +
            $"Если же число там фиксирует МОМЕНТ, а не текущее значение — перепиши выражение " +
            $"исторической формой («введено в протоколе N», «на момент задачи … был N»), она гейтом не ловится.");
    }

    private static string[] ExtractExactly(string text, Regex pattern, int expectedCount, string relativePath, string what)
    {
        var matches = pattern.Matches(text);
        if (matches.Count != expectedCount)
        {
            Assert.Fail($"В «{relativePath}» найдено {matches.Count} совпадений {what} по образцу " +
                        $"'{pattern}', ожидалось {expectedCount}. Место переименовали, размножили или " +
                        "удалили — почини гейт вместе с исходником: непроверяемых мест версии клиента оставаться не должно.");
        }

        return matches.Select(match => match.Groups[1].Value).ToArray();
    }

    /// <summary>Версия клиента во всех четырёх местах выведена из номера протокола: <c>bundleVersion</c> имеет вид
    /// <i>0.&lt;протокол&gt;.&lt;патч&gt;</i>, а оба инициализатора исходника и сериализованный ассет равны
    /// <c>bundleVersion</c> с суффиксом сборки.</summary>
    [Category("LeftOut")]
    [Test]
    [Description("Версия клиента во всех четырёх местах выведена из ProtocolVersion.Current (#U2-pja2t.24).")]
    public void ClientVersionPins_AreDerivedFromProtocolVersion()
    {
        // The protocol number is inserted into the pattern as digits, which need no escaping. The
        // patch part allows no leading zero: with protocol 7, "0.7.0" and "0.7.12" match, "0.7.01"
        // does not.
        var bundlePattern = new Regex(@"^0\." +
                                      ProtocolVersion.Current.ToString(CultureInfo.InvariantCulture) + @"\.(0|[1-9][0-9]*)$");
        // Lines are rejoined with LF so the multiline "^...$" patterns match the same way whatever
        // line endings the file has on disk.
        var sourceText = string.Join('\n', ReadRepoLines(NetworkConfigSourcePath));
        var assetText = string.Join('\n', ReadRepoLines(NetworkConfigAssetPath));
        var settingsText = string.Join('\n', ReadRepoLines(ProjectSettingsPath));

        // ExtractExactly fails on any count other than the declared one, so a renamed or
        // duplicated initializer cannot go unchecked.
        var sourceVersions = ExtractExactly(sourceText, ClientVersionInitializer, ClientVersionInitializerCount,
            NetworkConfigSourcePath, "инициализации clientVersion");
        var assetVersion = ExtractExactly(assetText, AssetClientVersion, 1, NetworkConfigAssetPath,
            "поля clientVersion")[0];
        var bundleVersion = ExtractExactly(settingsText, AssetBundleVersion, 1, ProjectSettingsPath,
            "поля bundleVersion")[0];
        // The client version is built from the bundleVersion that was read, not from the protocol
        // number; the bundle pattern assertion ties that value to the protocol.
        var expectedClient = bundleVersion + ClientVersionSuffix;

        Assert.Multiple(() =>
        {
            Assert.That(bundlePattern.IsMatch(bundleVersion), Is.True,
                $"bundleVersion в «{ProjectSettingsPath}» = «{bundleVersion}», ожидается " +
                $"«0.{ProtocolVersion.Current}.<патч>» — минорная версия сборки клиента выровнена " +
                $"с номером протокола.");

            for (var index = 0; index < sourceVersions.Length; index++)
            {
                Assert.That(sourceVersions[index], Is.EqualTo(expectedClient),
                    $"Инициализация #{index + 1} clientVersion в «{NetworkConfigSourcePath}» = " +
                    $"«{sourceVersions[index]}», ожидается «{expectedClient}» (bundleVersion + " +
                    $"суффикс сборки). Обе инициализации двигаются вместе: объявление поля и сброс к дефолту.");
            }

            Assert.That(assetVersion, Is.EqualTo(expectedClient),
                $"clientVersion в «{NetworkConfigAssetPath}» = «{assetVersion}», ожидается " +
                $"«{expectedClient}». Сериализованный ассет — то, что реально читает билд: " +
                $"правка кода-дефолта его не двигает.");
        });
    }

    /// <summary>Приводит окончания строк к LF: пара CR+LF схлопывается в LF, одиночный CR превращается в LF.</summary>
    private static byte[] NormalizeLineEndings(byte[] raw)
    {
        // Normalization never adds bytes, so raw.Length is an upper bound on capacity; for
        // example, 10 bytes holding three CR+LF pairs become 7.
        var result = new List<byte>(raw.Length);
        for (var index = 0; index < raw.Length; index++)
        {
            if (raw[index] != CarriageReturn)
            {
                result.Add(raw[index]);
                continue;
            }

            // CR перед LF отбрасывается (LF добавится следующим шагом); одиночный CR становится LF.
            if (index + 1 >= raw.Length || raw[index + 1] != LineFeed)
                result.Add(LineFeed);
        }

        return result.ToArray();
    }

    /// <summary>SHA-256 схемы в нижнем регистре hex, посчитанный по нормализованным окончаниям строк.</summary>
    private static string ProtoSourceSha256(byte[] rawProtoBytes) =>
        Convert.ToHexString(SHA256.HashData(NormalizeLineEndings(rawProtoBytes))).ToLowerInvariant();

    /// <summary>Первая строка Unity-зеркала — заголовок с SHA-256 текущей схемы: схему правили без
    /// регенерации зеркала — гейт красный.</summary>
    [Category("LeftOut")]
    [Test]
    [Description("Заголовок proto-source-sha256 в Unity-зеркале равен SHA-256 ecs.proto (#U2-pja2t.24).")]
    public void UnityMirrorHeader_MatchesProtoSourceHash()
    {
        // The schema is read as raw bytes because the hash is taken over bytes after line-ending
        // normalization, not over decoded text.
        var protoBytes = File.ReadAllBytes(Absolute(ProtoSourcePath));
        var mirrorLines = ReadRepoLines(UnityMirrorPath);
        // The empty check comes before mirrorLines[0] is read, so an empty mirror fails with a
        // message instead of an index error.
        Assert.That(mirrorLines, Is.Not.Empty, $"Unity-зеркало «{UnityMirrorPath}» пусто — заголовок с хэшем читать не из чего.");

        var expectedHash = ProtoSourceSha256(protoBytes);
        Assert.That(mirrorLines[0], Is.EqualTo(HashHeaderPrefix + expectedHash),
            $"Первая строка «{UnityMirrorPath}» — «{mirrorLines[0]}», а SHA-256 схемы " +
            $"«{ProtoSourcePath}» = {expectedHash}. Схему правили без регенерации зеркала: выполни " +
            $"`pwsh tools/proto/gen-unity.ps1`. Заголовок руками не правится — он утверждает, что тело зеркала " +
            $"сгенерировано ИЗ ЭТОЙ схемы.");
    }

    /// <summary>Хэш схемы не зависит от окончаний строк рабочей копии: схема, развёрнутая с CRLF или
    /// одиночным CR, даёт тот же хэш, что и LF-вариант, и сходится с заголовком зеркала.</summary>
    [Category("LeftOut")]
    [Test]
    [Description("Хэш схемы не зависит от окончаний строк рабочей копии (#U2-pja2t.24).")]
    public void ProtoSourceHash_IsPortableAcrossLineEndings()
    {
        var mirrorLines = ReadRepoLines(UnityMirrorPath);
        // Both variants are built from the LF-normalized bytes, so the test depends only on Rewrap
        // and NormalizeLineEndings and not on how this checkout stores line endings.
        var lfBytes = NormalizeLineEndings(File.ReadAllBytes(Absolute(ProtoSourcePath)));
        var crlfBytes = Rewrap(lfBytes, [CarriageReturn, LineFeed]);
        var crBytes = Rewrap(lfBytes, [CarriageReturn]);

        // Without any LF, both rewraps would equal the input and the equality checks would pass
        // without testing anything.
        Assert.That(lfBytes, Does.Contain(LineFeed),
            $"В «{ProtoSourcePath}» не найдено ни одного перевода строки — проверять переносимость хэша " +
            $"по окончаниям строк не на чем.");
        Assert.That(mirrorLines, Is.Not.Empty, $"Unity-зеркало «{UnityMirrorPath}» пусто — заголовок с хэшем читать не из чего.");

        var expected = ProtoSourceSha256(lfBytes);
        Assert.Multiple(() =>
        {
            Assert.That(ProtoSourceSha256(crlfBytes), Is.EqualTo(expected),
                "SHA-256 схемы, развёрнутой с CRLF, разошёлся с LF-вариантом. Хэш считается по СЫРЫМ байтам — " +
                "на Windows-checkout заголовок зеркала перестанет сходиться, и `dotnet test U2.sln` будет " +
                "падать на неизменённой схеме. Верни нормализацию окончаний строк перед хэшированием " +
                "(NormalizeLineEndings).");
            Assert.That(ProtoSourceSha256(crBytes), Is.EqualTo(expected),
                "SHA-256 схемы, развёрнутой с одиночным CR, разошёлся с LF-вариантом: нормализация схлопывает пару " +
                "CR+LF, но не превращает одиночный CR в LF.");
            // This compares the header with the hash of the CRLF-rewrapped schema, which is the
            // bytes a Windows checkout would hash.
            Assert.That(mirrorLines[0], Is.EqualTo(HashHeaderPrefix + ProtoSourceSha256(crlfBytes)),
                "Заголовок «src/clients/unity/Assets/_Project/Scripts/Network/Proto/Generated/Ecs.cs» не сходится со схемой, развёрнутой по-Windows'ски. Это тот самый отказ, который видит " +
                "разработчик на Windows-checkout: содержимое схемы то же, а гейт красный.");
        });
    }

    /// <summary>Заменяет каждый LF заданным окончанием строки.</summary>
    private static byte[] Rewrap(byte[] lfBytes, byte[] ending)
    {
        // Capacity assumes roughly one LF per two bytes; the list still grows if CRLF output needs
        // more. For example, 100 LF-only bytes with 20 LFs become 120 bytes with CRLF and stay 100
        // with lone CR.
        var result = new List<byte>(lfBytes.Length + lfBytes.Length / 2);
        foreach (var value in lfBytes)
        {
            if (value == LineFeed) result.AddRange(ending);
            else result.Add(value);
        }

        return result.ToArray();
    }

    /// <summary>Тело Unity-зеркала объявляет каждый тип схемы: заголовок с хэшем мог быть обновлён руками,
    /// а код не перегенерирован.</summary>
    [Category("LeftOut")]
    [Test]
    [Description("Тело Unity-зеркала объявляет каждый тип схемы ecs.proto (#U2-pja2t.24).")]
    public void UnityMirrorBody_DeclaresEveryProtoType()
    {
        // Rejoining with LF lets the multiline type patterns anchor on line starts in both files.
        var protoText = string.Join('\n', ReadRepoLines(ProtoSourcePath));
        var mirrorText = string.Join('\n', ReadRepoLines(UnityMirrorPath));

        // Duplicate type names are collapsed, and the ordinal sort gives the missing list a fixed
        // order.
        var protoTypes = ProtoTypeDecl.Matches(protoText).Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        var mirrorTypes = MirrorTypeDecl.Matches(mirrorText).Select(match => match.Groups[1].Value)
            .ToHashSet(StringComparer.Ordinal);

        // Only types in the schema but not in the mirror are reported; extra types in the mirror
        // are allowed.
        var missing = protoTypes.Where(name => !mirrorTypes.Contains(name)).ToArray();

        Assert.Multiple(() =>
        {
            // The floor guards against a parse that matches few or no types, which would make the
            // missing list trivially empty.
            Assert.That(protoTypes.Length, Is.GreaterThanOrEqualTo(ProtoTypeSanityFloor),
                $"Из «{ProtoSourcePath}» разобрано всего {protoTypes.Length} типов — образец " +
                $"ProtoTypeDecl сломан либо схему переписали другой формой объявления. Сверка " +
                $"«каждый тип есть в зеркале» на таком множестве недостоверна: чини РАЗБОР ГЕЙТА.");
            Assert.That(missing, Is.Empty,
                $"В Unity-зеркале «{UnityMirrorPath}» нет объявлений типов схемы: " +
                $"[{string.Join(", ", missing)}]. Тело зеркала устарело — заголовок с хэшем мог " +
                $"быть обновлён руками, но код не перегенерирован. Выполни `pwsh tools/proto/gen-unity.ps1` " +
                $"(правка зеркала руками не поддерживается).");
        });
    }

    /// <summary>Объявленный файл с живыми пинами номера протокола и число мест в нём.</summary>
    /// <param name="RelativePath">Путь к файлу от корня репозитория, ровно в ручной модели путей сектора
    /// (<see cref="SectorTestPaths.RepoRoot"/>).</param>
    /// <param name="ExpectedPins">Сколько живых пинов номера протокола этот файл обязан содержать. Несущее
    /// число: размножение пина без записи здесь валит гейт по <see cref="ProtocolPinGateTests.DeclaredInventory_IsLoadBearing"/>.</param>
    public sealed record LivePinFile(string RelativePath, int ExpectedPins)
    {
        /// <summary>
        /// ToString names each TestCaseSource case by path and count in the test runner.
        /// </summary>
        public override string ToString() => $"{RelativePath} (×{ExpectedPins})";
    }

    /// <summary>Найденный живой пин: номер строки, захваченный номер протокола и текст строки.</summary>
    private sealed record FoundPin(int Line, string Value, string Text);
}
