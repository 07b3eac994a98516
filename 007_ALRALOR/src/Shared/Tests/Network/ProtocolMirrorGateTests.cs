/*
 * Keeps the client's hand-kept copy of protocol constants in step with the shared canon by reading
 * both source files as text and comparing what they declare. Each test loads a file under the
 * repository root through ReadSource, which blanks comments. It then pulls constant values out
 * with regexes through ExtractSingleDeclaration, or cuts the resolver's block body with
 * ExtractMethodBody and scans its return statements. The extracted values are compared with
 * compiled shared constants or with ResolveMismatchReason results. ExtractSingleDeclaration,
 * ExtractMethodBody and the raw-literal check fail the test on forms they cannot read instead of
 * letting it pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NUnit.Framework;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Network
{
    /// <summary>
    /// ADR-0010 / L1 §5: клиент обязан слать <c>version == ProtocolVersion.Current</c>,
    /// сервер сверяет его со СВОИМ каноном. Версия и сопутствующие константы протокола живут в двух местах:
    /// канон <c>src/shared/Network/ProtocolVersion.cs</c> и клиентское зеркало
    /// <c>src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs</c> — зеркало необходимо,
    /// пока канон лежит в исключённом для Unity каталоге.
    /// Зеркалить руками без проверки нельзя: этот гейт сверяет обе стороны автоматически.
    /// </summary>
    [TestFixture]
    public class ProtocolMirrorGateTests
    {
        /// <summary>
        /// Human-readable labels used only inside failure messages; the actual paths come from the
        /// segment arrays below.
        /// </summary>
        private const string SharedFileName = "shared-канон src/shared/Network/ProtocolVersion.cs";
        private const string ClientFileName =
            "клиентское зеркало src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs";

        // Путь задаётся сегментами, а не одной строкой с литеральными '/': Path.Combine подставит
        // системный разделитель на любом раннере.
        private static readonly string[] SharedFileSegments = { "src", "shared", "Network", "ProtocolVersion.cs" };
        private static readonly string[] ClientFileSegments =
        {
            "src", "clients", "unity", "Assets", "_Project", "Scripts", "Network", "ClientProtocol.cs",
        };

        /// <summary>
        /// Group 1 captures the decimal digits of the shared version constant; hex or suffixed
        /// literals such as 5u would not match and end in a "not found" failure.
        /// </summary>
        private static readonly Regex SharedVersionDecl = new Regex(
            @"public\s+const\s+uint\s+Current\s*=\s*(\d+)\s*;",
            RegexOptions.Compiled);

        /// <summary>
        /// Same shape as SharedVersionDecl but for the client constant named Version; group 1 is
        /// the digit run that ExtractVersion parses.
        /// </summary>
        private static readonly Regex ClientVersionDecl = new Regex(
            @"public\s+const\s+uint\s+Version\s*=\s*(\d+)\s*;",
            RegexOptions.Compiled);

        // Предел надёжного кадра: клиентская константа обязана совпадать
        // с F2WireLimits.MaxReliableMessageBytes.
        private static readonly Regex ClientMaxReliableMessageBytesDecl = new Regex(
            @"public\s+const\s+int\s+MaxReliableMessageBytes\s*=\s*(\d+)\s*;",
            RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the string content between the quotes. A value that contains a quote
        /// character cannot match, so such a constant would be reported as missing.
        /// </summary>
        private static readonly Regex ClientReasonTooOldDecl = new Regex(
            @"public\s+const\s+string\s+ReasonProtocolTooOld\s*=\s*""([^""]*)""\s*;",
            RegexOptions.Compiled);

        private static readonly Regex ClientReasonTooNewDecl = new Regex(
            @"public\s+const\s+string\s+ReasonProtocolTooNew\s*=\s*""([^""]*)""\s*;",
            RegexOptions.Compiled);

        // Все reason-константы клиента: состав сверяется МНОЖЕСТВАМИ — появление новой константы
        // без расширения KnownClientReasonNames само по себе краснит гейт.
        private static readonly Regex ClientReasonDecls = new Regex(
            @"public\s+const\s+string\s+(Reason\w+)\s*=\s*""([^""]*)""\s*;",
            RegexOptions.Compiled);

        // Сигнатура канонического резолвера: его тело разбирается, чтобы узнать СОСТАВ причин.
        private static readonly Regex SharedResolveMismatchDecl = new Regex(
            @"public\s+static\s+string\s+ResolveMismatchReason\s*\([^)]*\)",
            RegexOptions.Compiled);

        /// <summary>
        /// Collects the contents of every `return "…";` in the resolver body; these literals are
        /// taken as the canonical set of mismatch reasons.
        /// </summary>
        private static readonly Regex SharedReasonReturns = new Regex(
            @"return\s+""([^""]*)""\s*;",
            RegexOptions.Compiled);

        // Любой return в теле резолвера: формы вроде `return someConst;` составом причин считаться
        // не вправе — их гейт отвергает явно (FindUnsupportedResolverReturns).
        private static readonly Regex ResolverReturnKeyword = new Regex(
            @"\breturn\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Anchored to the whole trimmed expression, so `"a" + x` or a literal with an inner quote
        /// is not accepted as a plain string literal.
        /// </summary>
        private static readonly Regex StringLiteralReturnExpr = new Regex(
            "^\"[^\"]*\"$",
            RegexOptions.Compiled);

        /// <summary>
        /// Expected set of client reason constant names; the names found in the client file must
        /// equal this set, ignoring order.
        /// </summary>
        private static readonly string[] KnownClientReasonNames = { "ReasonProtocolTooOld", "ReasonProtocolTooNew" };

        /// <summary>
        /// Runs once for the client transport and once for the shared wire helper, checking that
        /// both copy the same three fields from the incoming context.
        /// </summary>
        [Category("LeftOut")]
        [TestCase(true)]
        [TestCase(false)]
        public void OrdinaryControlContextMirrors_CopyExactlyTheFenceTriple(bool client)
        {
            // The client side keeps the helper in the transport as a private method, the shared
            // side as a public one, so the file, name and visibility all switch on the flag.
            string[] segments = client
                ? new[] { "src", "clients", "unity", "Assets", "_Project", "Scripts", "Network", "WebSocketTransport.cs" }
                : new[] { "src", "shared", "Network", "ControlContextWire.cs" };
            string fileName = Path.Combine(segments);
            string source = ReadSource(segments, fileName);
            string methodName = client ? "OrdinaryControlContext" : "Ordinary";
            string visibility = client ? "private" : "public";

            // Captures the expression body up to the first ';'. The method must be an
            // expression-bodied member with exactly this parameter list, or the lookup fails.
            string expression = ExtractSingleDeclaration(source, new Regex(
                    $@"\b{visibility}\s+static\s+ControlContextProto\?\s+{methodName}\s*\(\s*ControlContextProto\?\s+context\s*\)\s*=>\s*([^;]+);"),
                fileName, methodName);
            // Anchored with \A and \z, so the expression must be only the null check followed by
            // an object initializer. [^{}]* rejects nested braces, so nested initializers fail
            // here.
            string initializer = ExtractSingleDeclaration(expression, new Regex(
                    @"\A\s*context\s*==\s*null\s*\?\s*null\s*:\s*new\s+ControlContextProto\s*\{([^{}]*)\}\s*\z"),
                fileName, "возврат null либо нового контекста без иных вычислений");

            // Example: " SessionGeneration = context.SessionGeneration, Version = context.Version,
            // " becomes "SessionGeneration=SessionGeneration" and "Version=Version". Trim plus
            // TrimEnd(',') drops a trailing comma, so no empty last piece reaches the regex.
            string[] fields = initializer.Trim().TrimEnd(',').Split(',')
                .Select(assignment =>
                {
                    // Only plain `Field = context.Field` assignments are accepted; any computed
                    // value or other source object fails with the offending text.
                    Match match = Regex.Match(assignment, @"\A\s*(\w+)\s*=\s*context\.(\w+)\s*\z");
                    Assert.That(match.Success, Is.True,
                        $"{fileName}: неподдерживаемое присваивание «{assignment}»; ожидается Field = context.Field.");
                    return match.Groups[1].Value + "=" + match.Groups[2].Value;
                })
                .ToArray();

            // EquivalentTo ignores order but not count, so a missing, extra or renamed field
            // fails; fields copied under a different name also fail.
            Assert.That(fields, Is.EquivalentTo(new[]
                {
                    "SessionGeneration=SessionGeneration", "Version=Version", "ShipInstanceId=ShipInstanceId"
                }),
                $"{fileName}: обычное сообщение копирует ровно session_generation, version, ship_instance_id.");
        }

        [Category("LeftOut")]
        [Test]
        [Description("Клиентское зеркало ClientProtocol.Version совпадает с ProtocolVersion.Current (#U2-a20).")]
        public void ClientProtocolVersion_MirrorsSharedProtocolVersion()
        {
            // Both texts have comments blanked, so a commented-out duplicate declaration neither
            // counts nor causes a multiple-match failure.
            string shared = ReadSource(SharedFileSegments, SharedFileName);
            string clientRaw = ReadSource(ClientFileSegments, ClientFileName);
            uint sharedVersion = ExtractVersion(shared, SharedVersionDecl, SharedFileName);
            uint clientVersion = ExtractVersion(clientRaw, ClientVersionDecl, ClientFileName);

            // The comparison is between two source literals, not against the compiled value;
            // SharedSourceLiteral_MatchesCompiledConstant checks that the shared literal reading
            // is right.
            Assert.That(clientVersion, Is.EqualTo(sharedVersion),
                $"Клиентское зеркало версии протокола разъехалось с каноном: клиент {clientVersion}, " +
                $"shared {sharedVersion}. Бамп протокола — это ДВА места синхронно: обнови " +
                $"ClientProtocol.Version до {sharedVersion} в " +
                "src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs (зеркало нужно, пока ProtocolVersion.cs " +
                "лежит в исключённом на Unity каталоге src/shared/Network/ — структурное устранение оценивается в bd U2-20d7).");
        }

        [Category("LeftOut")]
        [Test]
        [Description("Клиентский предел надёжного кадра совпадает с F2WireLimits (ADR-0073 Н1).")]
        public void ClientMaxReliableMessageBytes_MirrorsSharedWireLimit()
        {
            string clientRaw = ReadSource(ClientFileSegments, ClientFileName);

            // The regex already restricts the capture to digits, so the parse below can fail only
            // when the number exceeds int.MaxValue.
            string literal = ExtractSingleDeclaration(clientRaw, ClientMaxReliableMessageBytesDecl,
                ClientFileName, "константы MaxReliableMessageBytes");
            Assert.That(int.TryParse(literal, NumberStyles.None, CultureInfo.InvariantCulture, out int clientLimit),
                Is.True, $"Клиентский предел надёжного кадра «{literal}» не разбирается как int.");
            // Compared with the compiled shared constant directly, since the shared limit is
            // referenced at compile time rather than read from text.
            Assert.That(clientLimit, Is.EqualTo(F2WireLimits.MaxReliableMessageBytes),
                "Зеркало ClientProtocol.MaxReliableMessageBytes разъехалось с каноном F2WireLimits." +
                    "MaxReliableMessageBytes: обнови клиентский предел вместе с shared.");
        }

        [Category("LeftOut")]
        [Test]
        [Description("Клиентские строки причин mismatch совпадают с выдачей ResolveMismatchReason (#U2-a20).")]
        public void ClientMismatchReasons_MirrorSharedResolveMismatchReason()
        {
            // Expected strings are taken from the compiled resolver instead of from text: a
            // version one below Current should yield the "too old" reason and one above the "too
            // new" reason.
            uint current = ProtocolVersion.Current;
            // Example: with Current = 5 the gate asks the resolver for 4 and 6. With Current = 0
            // or uint.MaxValue one of the neighbours does not exist in uint, so the test stops
            // here.
            Assert.That(current, Is.InRange(1u, uint.MaxValue - 1u),
                $"Гейт строит эталон причин вызовом ResolveMismatchReason(Current ∓ 1), а Current = {current} — " +
                "на краю диапазона uint такой эталон не построить (соседняя версия не существует). Чини гейт вместе с таким бампом.");

            string expectedTooOld = ProtocolVersion.ResolveMismatchReason(current - 1u);
            string expectedTooNew = ProtocolVersion.ResolveMismatchReason(current + 1u);

            string clientRaw = ReadSource(ClientFileSegments, ClientFileName);
            // Each constant must be declared exactly once; zero or several matches fail before any
            // comparison.
            string clientTooOld = ExtractSingleDeclaration(clientRaw, ClientReasonTooOldDecl, ClientFileName,
                "константы ReasonProtocolTooOld");
            string clientTooNew = ExtractSingleDeclaration(clientRaw, ClientReasonTooNewDecl, ClientFileName,
                "константы ReasonProtocolTooNew");

            // Assert.Multiple lets both strings be reported in one run instead of stopping at the
            // first difference.
            Assert.Multiple(() =>
            {
                Assert.That(clientTooOld, Is.EqualTo(expectedTooOld),
                    $"ClientProtocol.ReasonProtocolTooOld = «{clientTooOld}», а сервер шлёт " +
                    $"«{expectedTooOld}» (ProtocolVersion.ResolveMismatchReason для версии ниже текущей). " +
                    "Приведи клиентскую строку к серверной в src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs.");
                Assert.That(clientTooNew, Is.EqualTo(expectedTooNew),
                    $"ClientProtocol.ReasonProtocolTooNew = «{clientTooNew}», а сервер шлёт " +
                    $"«{expectedTooNew}» (ProtocolVersion.ResolveMismatchReason для версии выше текущей). " +
                    "Приведи клиентскую строку к серверной в src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs.");
            });
        }

        [Category("LeftOut")]
        [Test]
        [Description("Набор причин mismatch не расширился мимо гейта — обе стороны зеркала (#U2-a20).")]
        public void MismatchReasonSets_StayWithinGateCoverage()
        {
            // Same range precondition as in
            // ClientMismatchReasons_MirrorSharedResolveMismatchReason, since this test also probes
            // Current − 1 and Current + 1.
            uint current = ProtocolVersion.Current;
            Assert.That(current, Is.InRange(1u, uint.MaxValue - 1u),
                $"Гейт строит эталон причин вызовом ResolveMismatchReason(Current ∓ 1), а Current = {current} — " +
                "на краю диапазона uint такой эталон не построить (соседняя версия не существует). Чини гейт вместе с таким бампом.");

            // Reference pair from the compiled resolver; the literal set parsed from its source
            // must equal exactly this pair.
            string[] expectedSharedReasons =
            {
                ProtocolVersion.ResolveMismatchReason(current - 1u),
                ProtocolVersion.ResolveMismatchReason(current + 1u),
            };

            string clientRaw = ReadSource(ClientFileSegments, ClientFileName);
            string shared = ReadSource(SharedFileSegments, SharedFileName);

            // Scans every Reason* string constant in the client file, not only the two known
            // names, so an added constant shows up in both the name set and the value set.
            MatchCollection clientDecls = ClientReasonDecls.Matches(clientRaw);
            string[] clientReasonNames = clientDecls.Select(match => match.Groups[1].Value).Distinct().ToArray();
            string[] clientReasonValues = clientDecls.Select(match => match.Groups[2].Value).Distinct().ToArray();

            // The resolver body is taken from the comment-blanked shared text, so returns inside
            // comments are ignored.
            string resolverBody = ExtractMethodBody(shared, SharedResolveMismatchDecl, SharedFileName,
                "метода ResolveMismatchReason");
            // Runs before the literal scan: a reason returned through a constant, call or ternary
            // would not show up in SharedReasonReturns, and the set checks below could then pass
            // on an incomplete set.
            string[] unsupported = FindUnsupportedResolverReturns(resolverBody, SharedFileName);
            if (unsupported.Length != 0)
            {
                Assert.Fail("В ResolveMismatchReason есть return не строковым литералом (например через константу): [" +
                    string.Join(", ", unsupported) + "]. Гейт извлекает состав причин ТОЛЬКО из формы `return \"…\";` " +
                    "(SharedReasonReturns) — причина, возвращённая константой, вызовом метода или тернарником, для сверки " +
                    "невидима: гейт зеленел бы, а клиентского зеркала у такой причины нет. Приведи причины к строковым " +
                    "литералам ЛИБО расширь разбор гейта (SharedReasonReturns + FindUnsupportedResolverReturns), чтобы он " +
                    "понимал новую форму. Разрешённое исключение — `return string.Empty;` (случай «нет mismatch»).");
            }

            // Empty literals are dropped, so `return "";` counts as "no mismatch" like
            // string.Empty. Distinct turns repeated returns of the same reason into one entry.
            string[] sharedReasonLiterals = SharedReasonReturns.Matches(resolverBody)
                .Select(match => match.Groups[1].Value)
                .Where(value => value.Length > 0)
                .Distinct()
                .ToArray();

            Assert.Multiple(() =>
            {
                // Name set check: a new Reason* constant in the client fails here until it is
                // added to KnownClientReasonNames.
                Assert.That(clientReasonNames, Is.EquivalentTo(KnownClientReasonNames),
                    $"Состав reason-констант клиента изменился: в файле объявлены " +
                    $"[{string.Join(", ", clientReasonNames)}], гейт ожидает " +
                    $"[{string.Join(", ", KnownClientReasonNames)}]. Новая причина обязана быть заведена " +
                    "осознанно с обеих сторон — РАСШИРЬ ГЕЙТ: добавь имя в KnownClientReasonNames. Значение новой причины " +
                    "сверится автоматически (проверка ниже, множествами) — руками её нигде прописывать не нужно. " +
                    "Удалять проверку нельзя.");
                // Value set check: both arrays are distinct, so this compares sets. It does not
                // depend on the known names, so a typo in any client reason fails here.
                Assert.That(clientReasonValues, Is.EquivalentTo(sharedReasonLiterals),
                    $"Значения reason-констант клиента разъехались с каноном: клиент объявляет " +
                    $"[{string.Join(", ", clientReasonValues)}], ResolveMismatchReason возвращает " +
                    $"[{string.Join(", ", sharedReasonLiterals)}]. Сверка идёт МНОЖЕСТВАМИ и не зависит " +
                    "от списка известных имён: опечатка в зеркале любой причины, включая только что добавленную, краснит " +
                    "гейт здесь. Приведи клиентскую строку к серверной в " +
                    "src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs.");
                // Closes the loop from the shared side: a reason that the resolver can return but
                // that the compiled ±1 probes do not produce fails here.
                Assert.That(sharedReasonLiterals, Is.EquivalentTo(expectedSharedReasons),
                    $"Состав причин mismatch в каноне изменился: ResolveMismatchReason возвращает " +
                    $"[{string.Join(", ", sharedReasonLiterals)}], гейт знает " +
                    $"[{string.Join(", ", expectedSharedReasons)}]. Причина без парной клиентской " +
                    "константы не имеет зеркала. РАСШИРЬ ГЕЙТ и заведи парную константу в " +
                    "src/clients/unity/Assets/_Project/Scripts/Network/ClientProtocol.cs — это чинит ЗЕРКАЛО, которое " +
                    "проверяет гейт. Отдельно: чтобы клиент считал новую причину терминальной, её должен знать предикат " +
                    "ClientProtocol.IsVersionMismatchReason — этого гейт НЕ проверяет (follow-up bd U2-uffu). Либо изменилась " +
                    "форма записи причин (вынесены в константу, тернарник, expression-body метода) — гейт читает только " +
                    "литералы `return \"…\";` из тела резолвера, и тогда чини разбор гейта, а не канон.");
            });
        }

        [Category("LeftOut")]
        [Test]
        [Description("Sanity: число, вычитанное из текста ProtocolVersion.cs, равно скомпилированной константе.")]
        public void SharedSourceLiteral_MatchesCompiledConstant()
        {
            // The shared literal is read with the same regex and masking that the mirror test
            // uses, so a match here supports that test's reading.
            string shared = ReadSource(SharedFileSegments, SharedFileName);
            uint sharedVersion = ExtractVersion(shared, SharedVersionDecl, SharedFileName);

            Assert.That(sharedVersion, Is.EqualTo(ProtocolVersion.Current),
                $"Гейт вычитал из текста {SharedFileName} версию {sharedVersion}, а скомпилированная " +
                $"ProtocolVersion.Current = {ProtocolVersion.Current}. Регулярка разбора сломана — " +
                "сверка зеркала недостоверна.");
        }

        /// <summary>
        /// The path is joined from segments under SectorTestPaths.RepoRoot(). A missing file fails
        /// the test, and Assert.Fail throws, so ReadAllText is not reached.
        /// </summary>
        private static string ReadSource(string[] segments, string humanName)
        {
            string fileName = Path.Combine(segments);
            string path = Path.Combine(SectorTestPaths.RepoRoot(), fileName);
            if (!File.Exists(path))
            {
                Assert.Fail($"Не найден {humanName} по ожидаемому пути: {path}. " +
                    "Файл переехал/переименован, недоступен для чтения или клиентское дерево выкачано не полностью " +
                    "(частичный checkout). Почини путь или checkout — но НЕ удаляй проверку: зеркало протокола " +
                    "обязано оставаться проверяемым.");
            }

            // Комментарии гасятся сразу при чтении: закомментированный дубль объявления не считается.
            // Литералы сохраняются — из них читаются значения констант.
            return MaskNonCode(File.ReadAllText(path), humanName, maskLiterals: false);
        }

        /// <summary>
        /// Returns capture group 1 of the only match. Zero or several matches throw through
        /// Assert.Fail, so callers receive a value only when the declaration is unique.
        /// </summary>
        private static string ExtractSingleDeclaration(string source, Regex decl, string humanName, string what)
        {
            MatchCollection matches = decl.Matches(source);
            if (matches.Count == 0)
            {
                Assert.Fail($"В файле «{humanName}» не найдено объявление {what} по образцу '{decl}'. " +
                    "Константу переименовали, сменили тип или удалили — почини гейт вместе с исходником.");
            }
            if (matches.Count > 1)
            {
                Assert.Fail($"В файле «{humanName}» найдено {matches.Count} объявлений {what} — " +
                    "какое из них канон, гейт решать не вправе. Оставь ровно одно объявление " +
                    "(закомментированный дубль в счёт не идёт: комментарии гасятся при чтении).");
            }

            // Reached only with exactly one match, since both Assert.Fail branches throw.
            return matches[0].Groups[1].Value;
        }

        /// <summary>
        /// NumberStyles.None accepts only digits. Example: "4294967296" matches the regex but
        /// overflows uint, so TryParse returns false and the test fails with the literal shown.
        /// </summary>
        private static uint ExtractVersion(string source, Regex decl, string humanName)
        {
            string literal = ExtractSingleDeclaration(source, decl, humanName, "константы версии");
            if (!uint.TryParse(literal, NumberStyles.None, CultureInfo.InvariantCulture, out uint version))
            {
                Assert.Fail($"В файле «{humanName}» константа версии объявлена литералом «{literal}», который не " +
                    "разбирается как uint (не десятичное целое или вне диапазона 0…4294967295). Номер wire-протокола " +
                    "— целое без знака: почини исходник.");
            }

            return version;
        }

        /// <summary>
        /// Тело метода блочной формы (`{ … }`), найденного по сигнатуре. Любой выход за этот корпус —
        /// не найдено совпадений сигнатуры, нашлось несколько, тело не в фигурных скобках, непарная скобка —
        /// явный Fail, а не молчаливо-зелёный гейт. Возвращает СОДЕРЖИМОЕ тела (между скобками).
        /// Скобки считаются по копии с замаскированными комментариями и литералами: "{" внутри строки
        /// не должен сдвигать счёт.
        /// </summary>
        private static string ExtractMethodBody(string source, Regex signature, string humanName, string what)
        {
            // Exactly one signature match is required; overloads with the same name and return
            // type would give several and fail here.
            MatchCollection matches = signature.Matches(source);
            if (matches.Count != 1)
            {
                Assert.Fail($"В файле «{humanName}» найдено {matches.Count} совпадений сигнатуры {what} " +
                    $"по образцу '{signature}' (ожидалось ровно одно). Метод переименовали, сменили " +
                    "сигнатуру или размножили перегрузками — почини гейт вместе с исходником.");
            }

            // Literals are blanked too, so braces inside strings or chars do not move the depth
            // count. Masking keeps the length, so indices found in the masked copy also point into
            // source.
            string masked = MaskNonCode(source, humanName, maskLiterals: true);
            // The signature match index comes from source but is used in masked; this works
            // because masking never changes length or positions.
            int bodyOpen = matches[0].Index + matches[0].Length;
            while (bodyOpen < masked.Length && char.IsWhiteSpace(masked[bodyOpen])) bodyOpen++;
            if (bodyOpen >= masked.Length || masked[bodyOpen] != '{')
            {
                // Тело ищется только непосредственно после сигнатуры: поиск ближайшей '{' дальше по файлу
                // мог бы попасть в чужой блок.
                Assert.Fail($"В файле «{humanName}»: {what} не в форме `{{ … }}`-тела — сразу после сигнатуры " +
                    "идёт не '{' (вероятно expression-bodied `=> …;` либо `;`). Гейт не может извлечь тело: " +
                    "неограниченный поиск ближайшей '{' перескочил бы на чужой блок ниже по файлу и проанализировал " +
                    "бы не то тело (риск ложного зелёного — пропуск причины mismatch). Приведи метод к блочной форме `{ … }` " +
                    "ЛИБО расширь разбор гейта (ExtractMethodBody).");
            }

            // Depth starts at 0 and the first '{' raises it to 1. Example: "{ if (a) { return
            // \"x\"; } return \"y\"; }" runs 1, 2, 1, 0, and the text between the outer braces is
            // returned.
            int bodyStart = bodyOpen;
            int depth = 0;
            for (int pos = bodyStart; pos >= 0 && pos < masked.Length; pos++)
            {
                if (masked[pos] == '{')
                {
                    depth++;
                }
                else if (masked[pos] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // Substring is taken from the unmasked source so that the caller still
                        // sees real literal contents; the masked copy only decides where the body
                        // ends.
                        return source.Substring(bodyStart + 1, pos - bodyStart - 1);
                    }
                }
            }

            Assert.Fail($"В файле «{humanName}» не удалось выделить тело {what}: не найдена парная закрывающая " +
                "скобка (комментарии и литералы из подсчёта исключены). Либо исходник не компилируется — тогда чини его, " +
                "а не гейт; либо метод записан формой, которой разбор гейта не знает: expression-bodied (`=> …;` — тела " +
                "в фигурных скобках нет вовсе) или экзотический строковый литерал в теле — и тогда чинить надо РАЗБОР " +
                "ГЕЙТА. Как отличить: скорми тело компилятору — компилируется, значит виноват гейт. Raw string literals " +
                "сюда не доходят, они отсекаются раньше отдельным отказом.");
            return string.Empty; // Assert.Fail бросает исключение; return нужен компилятору.
        }

        /// <summary>
        /// Возвращаемые выражения резолвера, которые НЕ строковый литерал: константа, вызов или тернарник
        /// не совпали бы с SharedReasonReturns, и гейт молча не увидел бы новую причину.
        /// «return string.Empty;» (случай «mismatch нет») причиной не считается и допускается.
        /// </summary>
        private static string[] FindUnsupportedResolverReturns(string resolverBody, string humanName)
        {
            // The body is masked again so that the word return or a ';' inside a string or comment
            // is not taken as a statement boundary.
            string masked = MaskNonCode(resolverBody, humanName, maskLiterals: true);
            List<string> unsupported = new List<string>();
            foreach (Match match in ResolverReturnKeyword.Matches(masked))
            {
                // The expression runs from just after the keyword to the next ';' found in the
                // masked copy; without a ';' the match is skipped.
                int exprStart = match.Index + match.Length;
                int semi = masked.IndexOf(';', exprStart);
                if (semi < 0) continue;
                // The text is cut from the unmasked body, so a literal return is still seen with
                // its content and can be tested against StringLiteralReturnExpr.
                string expr = resolverBody.Substring(exprStart, semi - exprStart).Trim();
                // Bare `return;`, string.Empty in either spelling and a single plain literal are
                // accepted; anything else is listed as unsupported.
                if (expr.Length == 0 ||
                    expr == "string.Empty" || expr == "String.Empty" ||
                    StringLiteralReturnExpr.IsMatch(expr))
                {
                    continue;
                }
                unsupported.Add(expr);
            }
            return unsupported.ToArray();
        }

        /// <summary>
        /// Копия исходника, в которой комментарии заменены пробелами, а при maskLiterals=true — ещё и
        /// строковые/символьные литералы. Переносы строк сохраняются, длина и индексы совпадают с исходником.
        /// Raw string literals не поддерживаются и дают явный Fail (FailOnRawStringLiteral).
        /// </summary>
        private static string MaskNonCode(string source, string humanName, bool maskLiterals)
        {
            // Characters are read from source and written to a separate output array, so blanking
            // never changes what later positions see.
            char[] output = source.ToCharArray();
            for (int pos = 0; pos < source.Length; pos++)
            {
                bool hasNextChar = pos + 1 < source.Length;
                int emitEnd;
                bool mask;
                // A line comment runs up to the newline but does not include it; the newline stays
                // so that line structure in the copy is unchanged.
                if (hasNextChar && source[pos] == '/' && source[pos + 1] == '/')
                {
                    int nl = source.IndexOf('\n', pos);
                    emitEnd = nl < 0 ? source.Length : nl;
                    mask = true;
                }
                else if (hasNextChar && source[pos] == '/' && source[pos + 1] == '*')
                {
                    int close = source.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                    emitEnd = close < 0 ? source.Length : close + 2;
                    mask = true;
                }
                else if (source[pos] == '"' || source[pos] == '\'')
                {
                    FailOnRawStringLiteral(source, pos, humanName);
                    emitEnd = FindLiteralEnd(source, pos);
                    mask = maskLiterals;
                }
                else
                {
                    continue;
                }

                // Newlines inside a masked region are kept, so positions and line counts match the
                // input.
                while (pos < emitEnd)
                {
                    if (mask && output[pos] != '\n') output[pos] = ' ';
                    pos++;
                }

                // Цикл for сам сделает pos++.
                pos--;
            }

            return new string(output);
        }

        /// <summary>
        /// Raw string literal (""" …, C# 11) разбор гейта не поддерживает: MaskNonCode разобрал бы его
        /// неверно. Поэтому такая форма даёт явный Fail. Кавычки внутри @-строк сюда не относятся.
        /// </summary>
        private static void FailOnRawStringLiteral(string source, int start, string humanName)
        {
            // The check applies only to an opening double quote outside a verbatim prefix.
            // Example: `""` followed by something other than a quote passes, while `"""` fails.
            if (source[start] != '"' || IsVerbatimStart(source, start)) return;
            if (start + 2 < source.Length && source[start + 1] == '"' && source[start + 2] == '"')
            {
                Assert.Fail($"В файле «{humanName}» встречен raw string literal (\"\"\"…\"\"\") — разбор гейта такую форму " +
                    "не поддерживает и молча разобрал бы файл неправильно: сверка причин пошла бы по обрезанному " +
                    "телу и зеленела бы на неполном наборе. Почини РАЗБОР ГЕЙТА (ProtocolMirrorGateTests: FindLiteralEnd + эта проверка), " +
                    "а не исходник — сам по себе raw string в каноне не запрещён.");
            }
        }

        /// <summary>
        /// Позиция сразу за закрывающей кавычкой литерала, начатого в start. Учитывает экранирование
        /// обратной косой чертой в обычных литералах и сдвоенную кавычку в @-строках. Незакрытый литерал
        /// тянется до конца исходника.
        /// </summary>
        private static int FindLiteralEnd(string source, int start)
        {
            // The closing quote is the same character as the opening one, so char literals end at
            // ' and strings at ".
            char quote = source[start];
            bool verbatim = IsVerbatimStart(source, start);
            for (int pos = start + 1; pos < source.Length; pos++)
            {
                // In a regular literal a backslash consumes the next character. Example: in "a\"b"
                // the escaped quote is skipped and the literal ends at the final quote.
                if (!verbatim && source[pos] == '\\')
                {
                    pos++; // экранированный символ внутри обычного литерала — пропускаем следующий
                }
                else if (source[pos] == quote)
                {
                    // In a verbatim string a doubled quote stands for one quote character, so
                    // scanning continues past the pair.
                    if (verbatim && pos + 1 < source.Length && source[pos + 1] == quote)
                    {
                        pos++; // сдвоенная кавычка внутри @-строки — экранированная, пропускаем
                    }
                    else
                    {
                        return pos + 1;
                    }
                }
            }

            return source.Length;
        }

        /// <summary>
        /// Covers @"…" and @$"…" directly. $@"…" is caught by the first clause because '@' sits
        /// right before the quote.
        /// </summary>
        private static bool IsVerbatimStart(string source, int start) =>
            source[start] == '"' &&
            ((start > 0 && source[start - 1] == '@') ||
             (start > 1 && source[start - 1] == '$' && source[start - 2] == '@'));
    }
}
