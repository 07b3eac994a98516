namespace ALRALOR.Shared.Tests.Server;

using System.Text;

/// <summary>
/// Общая база структурных source-проверок в тестах U2.Server.Tests. Гейты
/// инварианта честены только если всё живое, что они читают с диска, одним
/// тестом убирает <see cref="MaskCommentsAndStrings"/> («честен по соглашению =
/// компиляции» из {@code game-server-test-suite}, пункт 2.7): комментарии и
/// строковые литералы в проверяемых исходниках не должны мешать ни обнаружению,
/// ни извлечению тел методов. Раньше эта маскировка продублировалась в каждом
/// классе гейта — скопированный harness неизбежно разошёлся бы при первой
/// правке. Источники читаются из дерева репозитория через <see cref="ReadRepoFile"/>:
/// они не живут в output-каталоге теста.
/// </summary>
internal static class GateSourceReader
{
    /// <summary>
    /// Корень репозитория, поднимаясь вверх от output-каталога теста до каталога
    /// с {@code ALRALOR.sln}. Источники, которые гейт проверяет, лежат в дереве
    /// репозитория, а не в output-каталоге теста: NuGet-зависимости вроде JetBrains
    /// Annotations в output-каталог не копируются, и стабы наподобие
    /// {@code Tests/Stubs/JetBrainsAnnotationsStub.cs} не существуют как файлы в
    /// output-каталоге. Падение здесь значит, что тест запущен вне дерева
    /// репозитория, и гейт честно отказывается от вердикта про пустоту.
    /// </summary>
    /// <returns>Абсолютный путь каталога репозитория.</returns>
    /// <exception cref="InvalidOperationException">Не найден ни один каталог с `ALRALOR.sln` вверх от output-каталога.</exception>
    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks upward one directory at a time; the first ancestor holding ALRALOR.sln wins, so a
        // nested solution file closer to the output directory would be picked first.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ALRALOR.sln")))
        {
            dir = dir.Parent;
        }

        if (dir == null)
        {
            throw new InvalidOperationException(
                "Не найден корень репозитория (ALRALOR.sln) вверх от " + AppContext.BaseDirectory);
        }

        return dir.FullName;
    }

    /// <summary>
    /// Сырой текст файла исходного кода через корень репозитория. Падение —
    /// гейт обязан переехать вместе с источником: файл переехал, а его source-гейт
    /// забыли перенацелить — это не повод гейту проверять пустую строку и молча
    /// позеленеть, поэтому отсутствующий источник честно валит тест.
    /// </summary>
    /// <param name="segments">Сегменты пути от корня репозитория, например {@code "U2.Server", "Network", "UdpServer.cs"}.</param>
    internal static string ReadRepoFile(params string[] segments)
    {
        var path = Path.Combine(RepoRoot(), Path.Combine(segments));
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"источник для структурного гейта не найден: {path}. Файл переехал — гейт обязан переехать вместе с ним, а не молча проверять пустоту",
                path);
        }

        return File.ReadAllText(path);
    }

    /// <summary>
    /// Маскирует комментарии и строковые литералы в C#-исходнике пробелами,
    /// сохраняя длину и переводы строк: детекторы целевых конструкций работают по
    /// сырому тексту, и упоминание идентификатора в комментарии иначе давало бы
    /// ложное вхождение. Покрывает {@code //}, {@code /* */}, {@code @"..."} с
    /// удвоенными кавычками, {@code "..."} с {@code \"} и символьные литералы.
    /// </summary>
    internal static string MaskCommentsAndStrings(string source)
    {
        // Masking writes into a copy while reading from the original, so a single index walks both
        // and the length never changes.
        var chars = new StringBuilder(source);
        var i = 0;
        while (i < source.Length)
        {
            var c = source[i];
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                // The newline itself is left unmasked, so line numbers from LineOf stay the same
                // on masked and raw text.
                while (i < source.Length && source[i] != '\n')
                {
                    chars[i] = ' ';
                    i++;
                }
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // An unclosed block comment masks everything to the end of the source instead of
                // throwing.
                var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                var stop = end < 0 ? source.Length : end + 2;
                for (; i < stop; i++)
                {
                    // Newlines inside a block comment are kept so masked text keeps the same line
                    // breaks and length as the source.
                    if (source[i] != '\n') chars[i] = ' ';
                }
            }
            else if (c == '@' && i + 1 < source.Length && source[i + 1] == '"')
            {
                // Only the @ and the opening quote are skipped, so both stay visible; the closing
                // quote is kept too.
                i += 2;
                while (i < source.Length)
                {
                    if (source[i] == '"')
                    {
                        // A doubled quote inside a verbatim string is an escaped quote, not the
                        // end, so both characters are masked and scanning goes on.
                        if (i + 1 < source.Length && source[i + 1] == '"')
                        {
                            chars[i] = ' ';
                            chars[i + 1] = ' ';
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    if (source[i] != '\n') chars[i] = ' ';
                    i++;
                }
            }
            else if (c == '"')
            {
                i++;
                while (i < source.Length && source[i] != '"')
                {
                    // A backslash masks itself and the next character, so an escaped quote such as
                    // \" does not end the literal; a trailing backslash at end of source falls to
                    // the plain branch.
                    if (source[i] == '\\' && i + 1 < source.Length)
                    {
                        chars[i] = ' ';
                        chars[i + 1] = ' ';
                        i += 2;
                    }
                    else
                    {
                        if (source[i] != '\n') chars[i] = ' ';
                        i++;
                    }
                }

                // Skips the closing quote if present; an unterminated string masks to the end of
                // the source.
                if (i < source.Length) i++;
            }
            else if (c == '\'')
            {
                i++;
                while (i < source.Length && source[i] != '\'')
                {
                    if (source[i] == '\\' && i + 1 < source.Length)
                    {
                        chars[i] = ' ';
                        chars[i + 1] = ' ';
                        i += 2;
                    }
                    else
                    {
                        // Unlike strings, newlines here are also masked, since a valid character
                        // literal cannot span lines.
                        chars[i] = ' ';
                        i++;
                    }
                }

                if (i < source.Length) i++;
            }
            else
            {
                i++;
            }
        }

        return chars.ToString();
    }

    /// <summary>Номер строки (с единицы) для индекса в исходнике.</summary>
    internal static int LineOf(string source, int index)
    {
        var line = 1;
        // Index past the end is clamped to the source length, so an out-of-range index gives the
        // last line rather than throwing.
        for (var i = 0; i < index && i < source.Length; i++)
        {
            if (source[i] == '\n') line++;
        }

        return line;
    }

    /// <summary>
    /// Тело метода после найденной по индексу сигнатуры: баланс фигурных скобок
    /// по уже маскированному источнику (скобки внутри комментариев и строк в
    /// него не попадают). Возвращает текст между скобками и их позицию в исходнике.
    /// </summary>
    internal static (string Body, int BodyStart) BodyAfter(string maskedSource, int signatureIndex)
    {
        // Takes the first brace after the signature, so the signature must not be followed by a
        // brace from something else, such as an attribute argument or a lambda default, before the
        // body.
        var open = maskedSource.IndexOf('{', signatureIndex);
        if (open < 0)
        {
            throw new InvalidOperationException(
                "после сигнатуры не найдено тело метода — разбор невозможен");
        }

        var depth = 0;
        var i = open;
        // Counting starts at the opening brace, so depth becomes 1 at once and reaches 0 only at
        // its matching close.
        for (; i < maskedSource.Length; i++)
        {
            if (maskedSource[i] == '{')
            {
                depth++;
            }
            else if (maskedSource[i] == '}')
            {
                depth--;
                if (depth == 0) break;
            }
        }

        if (i >= maskedSource.Length)
        {
            throw new InvalidOperationException("тело метода не закрыто — разбор невозможен");
        }

        // For open at 10 and close at 25, the body is the 14 characters from index 11 to 24, and
        // BodyStart is 11.
        return (maskedSource.Substring(open + 1, i - open - 1), open + 1);
    }
}
