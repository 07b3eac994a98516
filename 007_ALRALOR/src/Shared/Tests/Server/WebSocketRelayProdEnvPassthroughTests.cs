/*
 * Checks, by reading repository source text rather than running the server, that each U2_WS_*
 * environment variable the server reads is wired through to deployment and into the relay.
 * Variable names are gathered by regex from two source files, then each must appear as a
 * passthrough entry in the production compose file, be mentioned in the production env sample, and
 * flow from a single resolver method in Program.cs into the matching named argument of the one new
 * WebSocketRelay(...) call. The parameter a variable belongs to is derived from the relay
 * constructor itself, through statements that tie Env* constants to parameters and through shared
 * Default* defaults, and the two derivations must agree. Small hand-written parsers for
 * parenthesis matching and top-level comma splitting pull the constructor signature and the call
 * apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Контракт операторского отката предоставления транспорта без пересборки образа:
    /// любой env-рычаг <c>Server</c>, который резолвер читает из переменной окружения,
    /// обязан дойти до процесса в продовом compose и быть описанным в образце .env.prod.
    /// </summary>
    [TestFixture]
    public class WebSocketRelayProdEnvPassthroughTests
    {
        /// <summary>
        /// Где читаются env-рычаги сервера: сам процесс и релей.
        /// Гейт забирает из них ВСЕ имена, чтобы новый порог подпадал под проверку
        /// без правок теста.
        /// </summary>
        private static readonly string[] EnvNameSources =
        {
            Path.Combine("src", "server", "Program.cs"),
            Path.Combine("src", "server", "Network", "WebSocketRelay.cs"),
        };

        /// <summary>
        /// Имена, которые встречаются в исходниках, но операторским рычагом этого гейта
        /// не являются и из проверки исключаются.
        /// </summary>
        private static readonly string[] NotOperatorTunable = { "U2_WS_PORT" };

        /// <summary>
        /// Collects the variable names all three tests iterate over, so a newly added U2_WS_ name
        /// in either source file is checked by every test without editing them. Names are
        /// deduplicated and sorted ordinally, which gives a stable iteration order and stable
        /// failure messages.
        /// </summary>
        private static string[] ServerWsEnvNames()
        {
            var repoRoot = GateSourceReader.RepoRoot();
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var relativePath in EnvNameSources)
            {
                var path = Path.Combine(repoRoot, relativePath);
                // A missing source file fails the test instead of silently contributing no names.
                Assert.That(
                    File.Exists(path),
                    Is.True,
                    $"источник имён переменных не найден: {path}");
                // The regex runs over the raw file text, so a name that appears only in a comment
                // or a log string is collected too. The match stops at the first character outside
                // upper-case letters, digits and underscore, so "U2_WS_MAX_FRAMES" followed by a
                // quote or ")" yields just that name.
                foreach (Match match in Regex.Matches(File.ReadAllText(path), "U2_WS_[A-Z0-9_]+"))
                {
                    names.Add(match.Value);
                }
            }
            // Exclusion happens after collection from both files, so a listed name is dropped
            // whichever file mentions it.
            names.ExceptWith(NotOperatorTunable);
            // Guards against a vacuous pass: with no names, every loop in the tests would run zero
            // times and succeed.
            Assert.That(
                names,
                Is.Not.Empty,
                "предпосылка: имена переменных вообще нашлись в исходниках");
            return names.ToArray();
        }

        /// <summary>
        /// Checks only that exact text is present in docker-compose.prod.yml, not the YAML
        /// structure around it.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void EveryOperatorTunableWsEnv_IsPassedThroughInProdCompose()
        {
            var composeText = File.ReadAllText(Path.Combine(
                GateSourceReader.RepoRoot(),
                "docker-compose.prod.yml"));
            // For a name such as U2_WS_X the interpolated string expands to the literal "U2_WS_X:
            // ${U2_WS_X-}", because the doubled braces are escapes; other spacing or the ":-" form
            // fails the check.
            foreach (var name in ServerWsEnvNames())
            {
                // Синтаксис `${NAME-}` (с дефисом, без двоеточия) намеренный: он пробрасывает
                // переменную как есть, И ПУСТУЮ. Пустое значение обязано доезжать до сервера
                // пустым, потому что именно «пусто» означает «взять продовый дефолт», а числа
                // продовых дефолтов не дублируются в compose.
                Assert.That(
                    composeText,
                    Does.Contain($"{name}: ${{{name}-}}"),
                    $"переменная {name} не проброшена в server.environment файла " +
                        "docker-compose.prod.yml. Без строки в environment значение из " +
                        "~/u2/.env в контейнер не попадает вовсе, и заявленный операторский " +
                        "откат «настройка без пересборки образа» не работает. Синтаксис " +
                        "«-» обязателен: пустое значение обязано доезжать пустым, чтобы " +
                        "сервер прочитал его как «взять продовый дефолт», а числа-дефолты " +
                        "не дублировались в compose");
            }
        }

        /// <summary>
        /// Traces each variable through three hops in source text: env name to a resolver method in
        /// Program.cs, that method's result to a local variable, and that variable to the named
        /// argument of the parameter inferred from WebSocketRelay.cs. It ends with uniqueness
        /// checks across all pairs found.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void EveryOperatorTunableWsEnv_ReachesItsOwnRelayConstructorParameter_AsNamedArgument()
        {
            var programText = GateSourceReader.ReadRepoFile(new[] { "src", "server", "Program.cs" });
            var relayText = GateSourceReader.ReadRepoFile(new[]
            {
                "src", "server", "Network", "WebSocketRelay.cs"
            });
            // Structural parsing of parentheses, commas and statements uses the texts returned by
            // MaskCommentsAndStrings, while the regexes below that must see quoted env names and
            // resolver signatures run on the raw texts.
            var relayCode = GateSourceReader.MaskCommentsAndStrings(relayText);
            var constructorCall = ExtractRelayConstructorCall(
                GateSourceReader.MaskCommentsAndStrings(programText));
            var arguments = ParseNamedArguments(constructorCall);
            var relayConstructor = ParseRelayConstructor(relayCode);
            // Maps each Env* constant that shares a statement with exactly one constructor
            // parameter to that parameter; this is the first of the two independent ways a
            // variable gets tied to a parameter.
            var clampedParameters = ParameterByEnvConstant(
                relayConstructor.Body,
                relayConstructor.Parameters);

            // Two views of the same const declarations: keys of envNameByConstant carry the
            // "WebSocketRelay." prefix because that is how Program.cs names them in resolver
            // calls, while constantByEnvName yields the bare identifier, matching the Env* names
            // found inside the relay's own constructor body.
            var envNameByConstant = new Dictionary<string, string>(StringComparer.Ordinal);
            var constantByEnvName = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Match match in Regex.Matches(
                relayText,
                @"const\s+string\s+(?<id>\w+)\s*=\s*""(?<env>U2_WS_[A-Z0-9_]+)"""))
            {
                envNameByConstant["WebSocketRelay." + match.Groups["id"].Value] =
                    match.Groups["env"].Value;
                constantByEnvName[match.Groups["env"].Value] = match.Groups["id"].Value;
            }
            // Резолверы Program.cs вида ResolvePositiveEnvInt(имя, Default*-дефолт): из них
            // берутся токен имени переменной и общая Default*-константа.
            var envNameByMethod = new Dictionary<string, string>(StringComparer.Ordinal);
            // The fallback is stored without its "WebSocketRelay." qualifier so it can be looked
            // up among the bare Default* names taken from the constructor's parameter defaults.
            var fallbackByMethod = new Dictionary<string, string>(StringComparer.Ordinal);
            // The lazy groups keep the token and fallback free of surrounding spaces; the token is
            // the raw first argument, either a quoted literal like "U2_WS_X" including its quotes,
            // or a constant like WebSocketRelay.EnvX.
            foreach (Match match in Regex.Matches(
                programText,
                @"private\s+static\s+int\s+(?<method>\w+)\s*\(\s*\)\s*=>\s*" +
                    @"ResolvePositiveEnvInt\(\s*(?<token>[^,]+?)\s*,\s*(?<fallback>[^),]+?)\s*\)\s*;"))
            {
                var method = match.Groups["method"].Value;
                envNameByMethod[method] = match.Groups["token"].Value;
                fallbackByMethod[method] = match.Groups["fallback"].Value
                    .Replace("WebSocketRelay.", string.Empty);
            }
            // Таймаут пре-аутентификационного рукопожатия читается собственным парсером
            // relay'я. Токен берётся из того же вызова, чтобы переименование переменной
            // попадало под проверку так же, как у остальных резолверов.
            foreach (Match match in Regex.Matches(
                programText,
                @"private\s+static\s+int\s+(?<method>\w+)\s*\(\s*\)\s*=>\s*" +
                    @"WebSocketRelay\.ParsePreAuthHandshakeTimeoutMs\(\s*" +
                    @"Environment\.GetEnvironmentVariable\(\s*(?<token>[^)]+?)\s*\)\s*\)\s*;"))
            {
                // These methods get no fallback entry, so only the Env* statement derivation can
                // name their parameter.
                envNameByMethod[match.Groups["method"].Value] = match.Groups["token"].Value;
            }
            // The triples kept here feed the cross-variable uniqueness checks after the loop.
            var pairs = new List<(string EnvName, string Variable, string ConstructorParameter)>();
            foreach (var envName in ServerWsEnvNames())
            {
                // A resolver matches when its token is the variable's name in quotes or a relay
                // constant whose value is that name. No match leaves null; two or more make
                // SingleOrDefault throw InvalidOperationException, which also fails the test,
                // though without the message below.
                var resolverMethod = envNameByMethod.Where(pair =>
                    pair.Value == "\"" + envName + "\"" ||
                    (envNameByConstant.TryGetValue(pair.Value, out var constant) &&
                     constant == envName)).Select(pair => pair.Key).SingleOrDefault();
                Assert.That(
                    resolverMethod,
                    Is.Not.Null,
                    $"в Program.cs нет РОВНО ОДНОГО резолвера для {envName}. Либо переменная не " +
                        "читается вовсе, либо читается двумя путями — оба случая означают, что " +
                        "операторский рычаг не описывается однозначно");
                // Резолвер должен не просто существовать, но и питать аргумент во ВЫЗОВЕ relay'я:
                // проверка «где-то упомянуто» пропустила бы резолвер, чей результат никуда
                // не доходит.
                var assignment = Regex.Match(
                    programText,
                    @"var\s+(?<var>\w+)\s*=\s*" + resolverMethod + @"\s*\(\s*\)\s*;");
                // Only the form "var name = Method();" is recognised, and the first such
                // assignment in Program.cs supplies the local variable name used by the argument
                // checks further down.
                Assert.That(
                    assignment.Success,
                    Is.True,
                    $"результат {resolverMethod}() ни во что не присвоен — проследить его путь до " +
                        "relay'я нельзя");
                var variable = assignment.Groups["var"].Value;

                var derivations = new List<(string Proof, string Parameter)>();
                // First derivation: env name to its Env* constant, then to the one parameter that
                // constant shares statements with. For example, if U2_WS_X is the value of EnvX
                // and the body has a statement mentioning EnvX and only parameter maxX, U2_WS_X
                // resolves to maxX.
                if (constantByEnvName.TryGetValue(envName, out var owningConstant) &&
                    clampedParameters.TryGetValue(owningConstant, out var clampedParameter))
                {
                    derivations.Add(("клампы конструктора под " + owningConstant, clampedParameter));
                }
                // Second derivation: the resolver's fallback, for instance DefaultX, names the
                // constructor parameter declared with "= DefaultX".
                if (fallbackByMethod.TryGetValue(resolverMethod, out var sharedFallback) &&
                    relayConstructor.Defaults.TryGetValue(sharedFallback, out var sharedParameter))
                {
                    derivations.Add((
                        "общая Default*-константа " + sharedFallback,
                        sharedParameter));
                }
                // At least one derivation must succeed; a variable with neither is reported rather
                // than skipped.
                Assert.That(
                    derivations,
                    Is.Not.Empty,
                    $"по исходнику relay'я не удалось определить, ЧЬИМ параметром является {envName}: " +
                        "порог не проходит клампы под своим Env*-именем и не делит " +
                        "Default*-константу с резолвером. Без такого вывода гейт мог бы " +
                        "утверждать лишь «переменная где-то упомянута» — а именно это и " +
                        "пропускало перестановку двух порогов местами");
                // Два независимых вывода обязаны сходиться: клампы и дефолт говорят об одном и
                // том же параметре. Их расхождение — аудит-дефект, который чинится в
                // исходниках (relay/Program), ослаблять из-за него гейт нельзя.
                var distinctProofs = derivations
                    .Select(derivation => derivation.Parameter)
                    .Distinct()
                    .Count();
                // Counting distinct parameter names rather than derivations lets a single
                // derivation pass on its own and forces two derivations to agree.
                Assert.That(
                    distinctProofs,
                    Is.EqualTo(1),
                    $"два независимых вывода о параметре для {envName} разошлись: " +
                        string.Join("; ", derivations.Select(
                            d => $"{d.Proof} → {d.Parameter}")) +
                        ". Это значит, что клампы и дефолт резолвера говорят о РАЗНЫХ " +
                        "порогах — расхождение чинится в relay/Program, а не ослаблением " +
                        "гейта");
                // After the agreement check every entry names the same parameter, so the first one
                // stands for all.
                var parameter = derivations[0].Parameter;

                // arguments holds only named arguments, so a value passed positionally counts as
                // absent here.
                Assert.That(
                    arguments.ContainsKey(parameter),
                    Is.True,
                    $"параметр {parameter} (порог {envName}) не передан в " +
                        "new WebSocketRelay(...) именованным аргументом. Без этого звена " +
                        "резолвер работает вхолостую: relay берёт продовый дефолт, " +
                        "стартовый лог печатает его же как «эффективный», и оператор не " +
                        "отличит рабочий рычаг от мёртвого. Позиционная передача не " +
                        "годится: среди необязательных параметров есть серии одного типа, " +
                        "поэтому она молча сдвигает значение на соседний порог. " +
                        "Вызов: " + constructorCall);
                // The \b boundaries match the variable as a whole identifier inside any argument
                // expression: "maxX: Math.Max(1, x)" is accepted for variable x, while an argument
                // using only xLimit is not.
                Assert.That(
                    Regex.IsMatch(arguments[parameter], @"\b" + variable + @"\b"),
                    Is.True,
                    $"параметру {parameter} передаётся ЧУЖОЕ значение: ожидалась " +
                        $"переменная {variable} (её питает {envName}), а стоит " +
                        $"«{arguments[parameter].Trim()}». Так выглядит перестановка " +
                        "двух порогов местами: вызов остаётся именованным и " +
                        "компилируется, но оператор, крутящий одну переменную, " +
                        "двигает другой порог, а стартовый лог печатает подменённые " +
                        "числа под правильными именами");
                pairs.Add((envName, variable, parameter));
            }

            // A distinct parameter count equal to the pair count means no two variables resolved
            // to the same constructor parameter.
            Assert.That(
                pairs.Select(pair => pair.ConstructorParameter).Distinct().Count(),
                Is.EqualTo(pairs.Count),
                "два разных порога отображаются в ОДИН параметр конструктора — один из " +
                    "операторских рычагов мёртв: " + string.Join(
                        "; ",
                        pairs.Select(p => p.EnvName + " → " + p.ConstructorParameter)));
            // Same rule for the resolver locals: two variables mapped to one local would both read
            // from a single resolver.
            Assert.That(
                pairs.Select(pair => pair.Variable).Distinct().Count(),
                Is.EqualTo(pairs.Count),
                "одна переменная резолвера питает два параметра — второй порог тихо " +
                    "повторяет первый: " + string.Join(
                        "; ",
                        pairs.Select(p => p.EnvName + " → " + p.Variable)));
            // Обратная сторона той же связи: один и тот же аргумент не может упоминать сразу два
            // резолвера, иначе менять «его» рычагом станет непредсказуемо — и контракт запрещает
            // именно такую смесь, даже если пары по-прежнему выглядят уникально.
            var variableNames = pairs.Select(pair => pair.Variable).ToArray();
            // Iterates every named argument, including ones not tied to any U2_WS_ variable.
            foreach (var argument in arguments)
            {
                // Example: with locals a and b, an argument "Math.Min(a, b)" mentions both and
                // fails, while "a * 2" mentions one and passes.
                var mentioned = variableNames
                    .Where(name => Regex.IsMatch(argument.Value, @"\b" + name + @"\b"))
                    .ToArray();
                Assert.That(
                    mentioned.Length,
                    Is.LessThanOrEqualTo(1),
                    $"аргумент {argument.Key} упоминает сразу несколько переменных резолверов " +
                        $"({string.Join(", ", mentioned)}) — связь «одна переменная = один " +
                        "порог» перестала быть однозначной, и какой именно рычаг работает, " +
                        "из вызова не видно");
            }
        }

        /// <summary>
        /// Разбирает публичный конструктор relay'я: имена параметров, соответствие
        /// «Default*-константа → параметр» для параметров с таким дефолтом и тело конструктора.
        /// </summary>
        private static (string[] Parameters, Dictionary<string, string> Defaults, string Body)
            ParseRelayConstructor(string relayCode)
        {
            // The marker ends with "(", so open below points at that parenthesis and depth
            // counting starts there; only the first occurrence in the text is parsed.
            var marker = "public WebSocketRelay(";
            var markerIndex = relayCode.IndexOf(marker, StringComparison.Ordinal);
            Assert.That(
                markerIndex,
                Is.GreaterThanOrEqualTo(0),
                "в WebSocketRelay.cs не найден публичный конструктор — гейт обязан переехать " +
                    "вместе с ним");
            var open = markerIndex + marker.Length - 1;
            // close is the index of the constructor's closing parenthesis; the parameter list is
            // the text strictly between open and close.
            var close = MatchingParenthesis(relayCode, open);

            var names = new List<string>();
            var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
            // Splitting at top-level commas keeps generic arguments and nested calls inside one
            // parameter, so "Func<int, int> f, int n" yields two pieces, not three.
            foreach (var parameter in SplitTopLevel(relayCode.Substring(open + 1, close - open - 1)))
            {
                // decl takes everything up to the first "=", and the optional default takes the
                // rest; Singleline lets a default expression spanning several lines be captured
                // whole.
                var withDefault = Regex.Match(parameter.Trim(), @"^(?<decl>[^=]+?)\s*(=\s*(?<default>.+))?$",
                    RegexOptions.Singleline);
                // The parameter name is the last identifier of the declaration, so "int maxX"
                // gives maxX.
                var name = Regex.Match(withDefault.Groups["decl"].Value.Trim(), @"(\w+)$")
                    .Groups[1].Value;
                // An empty piece, which SplitTopLevel returns for an empty parameter list, has no
                // identifier and is skipped.
                if (name.Length == 0)
                {
                    continue;
                }
                names.Add(name);
                var defaultExpression = withDefault.Groups["default"].Value.Trim();
                // Only a bare Default* identifier is recorded; literals, qualified names such as
                // WebSocketRelay.DefaultX and longer expressions are left out, and a Default*
                // shared by two parameters keeps the later one.
                if (Regex.IsMatch(defaultExpression, @"^Default\w+$"))
                {
                    defaults[defaultExpression] = name;
                }
            }
            // The body is the first item BodyAfter returns for the position of the constructor's
            // closing parenthesis.
            return (names.ToArray(), defaults, GateSourceReader.BodyAfter(relayCode, close).Item1);
        }

        /// <summary>
        /// Из тела конструктора: для каждой Env*-константы — параметр, с которым она
        /// встречается в одном операторе. Константы, связанные с несколькими параметрами,
        /// отбрасываются как неоднозначные.
        /// </summary>
        private static Dictionary<string, string> ParameterByEnvConstant(
            string body,
            string[] parameterNames)
        {
            // For each Env* constant, the set of parameters it was seen with across all
            // statements.
            var collected = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Statements are approximated as the text between semicolons; braces and line breaks
            // do not split them.
            var statements = body.Split(';');
            for (var index = 0; index < statements.Length; index++)
            {
                var statement = statements[index];
                // Any identifier starting with "Env" followed by an upper-case letter counts, such
                // as EnvX, and each one is taken once per statement.
                var mentionedEnvironmentValues = Regex
                    .Matches(statement, @"\bEnv[A-Z]\w*")
                    .Select(match => match.Value)
                    .Distinct()
                    .ToArray();
                if (mentionedEnvironmentValues.Length == 0)
                {
                    continue;
                }
                var parameters = parameterNames.Where(
                    name => Regex.IsMatch(statement, @"\b" + name + @"\b")).ToArray();
                if (parameters.Length != 1)
                {
                    // Оператор без параметра или со сразу двумя — не связка «env = потолок»,
                    // и пытаться угадать его тут нельзя.
                    continue;
                }
                foreach (var name in mentionedEnvironmentValues)
                {
                    if (!collected.TryGetValue(name, out var names))
                    {
                        names = new HashSet<string>(StringComparer.Ordinal);
                        collected[name] = names;
                    }
                    names.Add(parameters[0]);
                }
            }
            // A constant linked to two parameters in different statements is dropped, for example
            // EnvX seen with maxX in one statement and minX in another; its variable then depends
            // on the default derivation alone.
            return collected.Where(pair => pair.Value.Count == 1)
                .ToDictionary(pair => pair.Key, pair => pair.Value.Single(),
                    StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the index of the ")" closing the "(" at open by counting depth, ignoring other
        /// brackets. For "(a(b), c)" from index 0, depth goes 1, 2, 1, 0 and the result is 8.
        /// </summary>
        private static int MatchingParenthesis(string text, int open)
        {
            var depth = 0;
            for (var index = open; index < text.Length; index++)
            {
                if (text[index] == '(')
                {
                    depth++;
                }
                else if (text[index] == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return index;
                    }
                }
            }
            // Assert.Fail throws, so the -1 return is never reached.
            Assert.Fail("список в скобках не закрыт — разбор невозможен");
            return -1;
        }

        /// <summary>
        /// Splits at commas outside (), &lt;&gt; and [], so each piece is one whole parameter or
        /// argument: "a, f(b, c), List&lt;int&gt; d" becomes "a", " f(b, c)" and " List&lt;int&gt;
        /// d". Pieces keep their surrounding spaces and callers trim them.
        /// </summary>
        private static List<string> SplitTopLevel(string text)
        {
            var pieces = new List<string>();
            var depth = 0;
            var start = 0;
            for (var index = 0; index < text.Length; index++)
            {
                switch (text[index])
                {
                    case '(':
                    case '<':
                    case '[':
                        depth++;
                        break;
                    case ')':
                    case '>':
                    case ']':
                        depth--;
                        break;
                    case ',' when depth == 0:
                        pieces.Add(text.Substring(start, index - start));
                        start = index + 1;
                        break;
                }
            }
            // The text after the last top-level comma is always added, so empty input yields one
            // empty piece.
            pieces.Add(text.Substring(start));
            return pieces;
        }

        /// <summary>
        /// Именованные аргументы вызова конструктора, привязанные к именам параметров.
        /// Позиционные аргументы пропускаются.
        /// </summary>
        private static Dictionary<string, string> ParseNamedArguments(string constructorCall)
        {
            // constructorCall starts with "new WebSocketRelay(" and ends with its matching ")", so
            // the first "(" opens the argument list and the length arithmetic drops the final ")".
            var open = constructorCall.IndexOf('(');
            var argumentsText = constructorCall.Substring(open + 1, constructorCall.Length - open - 2);
            var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var piece in SplitTopLevel(argumentsText))
            {
                // Pieces not of the form "name: value", that is positional arguments, do not match
                // and are skipped; Singleline lets multi-line values be captured.
                var match = Regex.Match(piece.Trim(), @"^(?<param>\w+)\s*:\s*(?<value>.+)$",
                    RegexOptions.Singleline);
                if (!match.Success)
                {
                    continue;
                }
                var parameter = match.Groups["param"].Value;
                Assert.That(
                    arguments.ContainsKey(parameter),
                    Is.False,
                    $"аргумент {parameter} передан дважды — вызов не компилируется, разбор бессмыслен");
                arguments[parameter] = match.Groups["value"].Value;
            }
            return arguments;
        }

        /// <summary>
        /// Текст вызова конструктора <see cref="WebSocketRelay"/> в Program.cs. Вызов обязан
        /// быть ровно один.
        /// </summary>
        private static string ExtractRelayConstructorCall(string program)
        {
            var marker = "new WebSocketRelay(";
            var start = program.IndexOf(marker, StringComparison.Ordinal);
            Assert.That(
                start,
                Is.GreaterThanOrEqualTo(0),
                "в Program.cs не найден вызов new WebSocketRelay( — продовый путь " +
                    "конструирования relay'я переехал, и этот гейт обязан переехать вместе " +
                    "с ним, а не молча проверять пустоту");
            // Searching again from start + 1 finds any second call, which would otherwise go
            // unchecked.
            Assert.That(
                program.IndexOf(marker, start + 1, StringComparison.Ordinal),
                Is.EqualTo(-1),
                "вызовов new WebSocketRelay( в Program.cs больше одного — гейт проверил бы " +
                    "только первый");
            var depth = 0;
            // Starts at the call's "(" with the same depth counting as MatchingParenthesis and
            // returns the text from "new" through the matching ")".
            for (var index = start + marker.Length - 1; index < program.Length; index++)
            {
                if (program[index] == '(')
                {
                    depth++;
                }
                else if (program[index] == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return program.Substring(start, index - start + 1);
                    }
                }
            }
            Assert.Fail("вызов new WebSocketRelay( в Program.cs не закрыт — разбор невозможен");
            return string.Empty;
        }

        /// <summary>
        /// Only requires each name to occur somewhere in .env.prod.example as a substring, so a
        /// comment line mentioning it, or a longer name containing it, also satisfies the check.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void EveryOperatorTunableWsEnv_IsDocumentedInProdEnvExample()
        {
            var sampleText = File.ReadAllText(Path.Combine(
                GateSourceReader.RepoRoot(),
                ".env.prod.example"));
            foreach (var name in ServerWsEnvNames())
            {
                Assert.That(
                    sampleText,
                    Does.Contain(name),
                    $"переменная {name} не описана в .env.prod.example. Оператор узнаёт о " +
                        "рычаге отсюда: проброс в compose без строки в образце оставляет " +
                        "рычаг невидимым");
            }
        }
    }
}
