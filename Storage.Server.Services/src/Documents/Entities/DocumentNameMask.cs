using System;
using System.Text;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Результат разбора маски имени для поиска документов
/// </summary>
public sealed class DocumentNameMask
{
    /// <summary>
    /// Минимальное количество обычных символов для маски
    /// </summary>
    public const int MinimumOrdinaryChars = 3;

    /// <summary>
    /// Символ экранирования для маски имени документа
    /// </summary>
    public const char EscapeChar = '\\';

    /// <summary>
    /// Символ маски для любой последовательности. 	Может заменять ноль или несколько символов
    /// </summary>
    private const char AnyCharsChar = '*';

    /// <summary>
    /// Символ маски для одного символа. Может заменять ровно один символ
    /// </summary>
    private const char SingleCharChar = '?';

    /// <summary>
    /// SQL-символ, означающий любую последовательность символов
    /// </summary>
    private const char SqlAnyChars = '%';

    /// <summary>
    /// SQL-символ, означающий любой одиночный символ
    /// </summary>
    private const char SqlSingleChar = '_';

    private DocumentNameMask(
        DocumentNameMaskStatus status,
        string pattern,
        bool hasMask,
        string error)
    {
        Status = status;
        Pattern = pattern;
        HasMask = hasMask;
        Error = error;
    }

    /// <summary>
    /// Статус обработки значения
    /// </summary>
    public DocumentNameMaskStatus Status { get; }

    /// <summary>
    /// SQL-шаблон поиска по названию документа
    /// </summary>
    public string Pattern { get; }

    /// <summary>
    /// Признак наличия маски
    /// </summary>
    public bool HasMask { get; }

    /// <summary>
    /// Сообщение для отображения в ответе фильтра
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// Разбирает значение фильтра по названию документа
    /// </summary>
    /// <param name="value">Значение фильтра, которое может содержать маску</param>
    /// <returns>Результат разбора маски имени документа</returns>
    public static DocumentNameMask Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new DocumentNameMask(
            DocumentNameMaskStatus.Ignored,
            null,
            false,
            null);

        // Surrounding spaces are trimmed, so "  a*b  " is parsed as "a*b".
        var source = value.Trim();
        // Room for twice the length covers the worst case, where every char is a SQL wildcard that
        // needs an escape prefix.
        var pattern = new StringBuilder(source.Length * 2);
        var ordinaryCharsCount = 0;
        var hasAnyCharsMask = false;
        var hasSingleCharMask = false;

        for (var i = 0; i < source.Length; i++)
        {
            var character = source[i];
            // A backslash escapes only *, ? or another backslash. Before any other char, or at the
            // end, it is taken as a literal backslash.
            if (character == EscapeChar
                && i + 1 < source.Length
                && IsEscapable(source[i + 1]))
            {
                i++;
                AppendLiteral(pattern, source[i]);
                // An escaped * or ? is an ordinary char, so it counts toward the minimum.
                ordinaryCharsCount++;
                continue;
            }

            switch (character)
            {
                case AnyCharsChar:
                    pattern.Append(SqlAnyChars);
                    hasAnyCharsMask = true;
                    break;
                case SingleCharChar:
                    pattern.Append(SqlSingleChar);
                    hasSingleCharMask = true;
                    break;
                default:
                    AppendLiteral(pattern, character);
                    ordinaryCharsCount++;
                    break;
            }
        }

        var hasMask = hasAnyCharsMask || hasSingleCharMask;
        // With no * or ?, the value is a plain substring search: "abc" becomes "%abc%".
        if (!hasMask)
        {
            return new DocumentNameMask(
                DocumentNameMaskStatus.Valid,
                $"{SqlAnyChars}{pattern}{SqlAnyChars}",
                false,
                null);
        }

        // A value of only * chars would match every name, so it is dropped instead of reported as
        // an error. Any ? still needs the minimum check below.
        if (ordinaryCharsCount == 0 && !hasSingleCharMask)
        {
            return new DocumentNameMask(
                DocumentNameMaskStatus.Ignored,
                null,
                true,
                null);
        }

        // A mask needs at least three ordinary chars. "ab*" is Invalid and "abc*" is Valid with
        // pattern "abc%".
        if (ordinaryCharsCount < MinimumOrdinaryChars)
        {
            return new DocumentNameMask(
                DocumentNameMaskStatus.Invalid,
                null,
                true,
                $"Для поиска по маске в поле «Название» нужно не менее {MinimumOrdinaryChars} обычных символов. " +
                "Символы * и ? в это количество не входят.");
        }

        // An explicit mask is not wrapped in %, so "abc*" matches only names that start with
        // "abc".
        return new DocumentNameMask(
            DocumentNameMaskStatus.Valid,
            pattern.ToString(),
            true,
            null);
    }

    /// <summary>
    /// Проверяет, что символ можно экранировать как буквальный символ маски
    /// </summary>
    /// <param name="value">Проверяемый символ</param>
    /// <returns>Значение <see langword="true"/>, если символ можно экранировать; иначе — <see langword="false"/>.</returns>
    private static bool IsEscapable(char value)
    {
        return value switch
        {
            AnyCharsChar or SingleCharChar or EscapeChar => true,
            _ => false
        };
    }

    /// <summary>
    /// Добавляет символ в шаблон, экранируя SQL-маски
    /// </summary>
    /// <param name="pattern">Формируемый шаблон</param>
    /// <param name="value">Добавляемый символ</param>
    private static void AppendLiteral(
        StringBuilder pattern,
        char value)
    {
        // A literal %, _ or backslash gets a backslash prefix, so the database must treat
        // backslash as the LIKE escape char.
        switch (value)
        {
            case SqlAnyChars:
            case SqlSingleChar:
            case EscapeChar:
                pattern.Append(EscapeChar);
                break;
        }

        pattern.Append(value);
    }
}
