/*
 * Turns a name filter into a SQL LIKE pattern in one pass. Star becomes %, question mark becomes
 * _, and a backslash before a star, question mark or backslash makes that character literal.
 * Literal %, _ and backslash get a backslash prefix. Parse returns an immutable result whose
 * Status is Ignored, Invalid or Valid, and Pattern is set only when Valid.
 */
using System.Text;

namespace Storage.Server.Services.Documents.Entities
{
    using System;

#pragma warning disable CS1591

public sealed class DocumentNameMask
{
    public const int MinimumOrdinaryChars = 3;
    public const char EscapeChar = '\\';

    private const char AnyCharsChar = '*';
    private const char SingleCharChar = '?';
    private const char SqlAnyChars = '%';
    private const char SqlSingleChar = '_';

    private DocumentNameMask(DocumentNameMaskStatus status, string pattern, bool hasMask, string error)
    {
        Status = status;
        Pattern = pattern;
        HasMask = hasMask;
        Error = error;
    }

    public DocumentNameMaskStatus Status { get; }

    /// <summary>
    /// SQL pattern для оператора LIKE, только при <see cref="DocumentNameMaskStatus.Valid"/>.
    /// </summary>
    public string Pattern { get; }

    public bool HasMask { get; }

    public string Error { get; }

    public static DocumentNameMask Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new DocumentNameMask(DocumentNameMaskStatus.Ignored, null, false, null);
        }

        string input = value.Trim();
        // Doubled capacity covers the worst case, where every character receives an escape prefix.
        StringBuilder sqlPattern = new StringBuilder(input.Length * 2);

        int ordinaryCharsCount = 0;
        bool hasAnyChars = false;
        bool hasSingleChar = false;

        for (int index = 0; index < input.Length; index++)
        {
            char current = input[index];

            // A backslash before any other character, or at the end of the input, is a plain
            // literal. Example: a\*b gives a*b and counts three ordinary characters.
            if (current == EscapeChar && index + 1 < input.Length && IsEscapable(input[index + 1]))
            {
                index++;
                AppendLiteral(sqlPattern, input[index]);
                ordinaryCharsCount++;
                continue;
            }

            switch (current)
            {
                case AnyCharsChar:
                    sqlPattern.Append(SqlAnyChars);
                    hasAnyChars = true;
                    continue;

                case SingleCharChar:
                    sqlPattern.Append(SqlSingleChar);
                    hasSingleChar = true;
                    continue;

                default:
                    AppendLiteral(sqlPattern, current);
                    ordinaryCharsCount++;
                    break;
            }
        }

        // With no wildcards the input becomes a contains search: abc gives %abc%.
        if (!hasAnyChars && !hasSingleChar)
        {
            return new DocumentNameMask(
                DocumentNameMaskStatus.Valid,
                $"{SqlAnyChars}{sqlPattern}{SqlAnyChars}",
                false,
                null);
        }

        // A mask made only of stars matches any name, so it is ignored instead of rejected; a ?
        // still limits length and falls through.
        if (ordinaryCharsCount == 0 && !hasSingleChar)
        {
            return new DocumentNameMask(DocumentNameMaskStatus.Ignored, null, true, null);
        }

        // Example: *ab* and ?? are Invalid, while *abc* gives %abc%.
        if (ordinaryCharsCount < MinimumOrdinaryChars)
        {
            return new DocumentNameMask(
                DocumentNameMaskStatus.Invalid,
                null,
                true,
                $"Для поиска по маске в поле «Название» нужно не менее {MinimumOrdinaryChars} обычных символов. " +
                "Символы * и ? в это количество не входят.");
        }

        // No % is wrapped around a mask, so file*.txt gives file%.txt and is anchored at both
        // ends.
        return new DocumentNameMask(DocumentNameMaskStatus.Valid, sqlPattern.ToString(), true, null);
    }

    private static bool IsEscapable(char value)
        => value is AnyCharsChar or SingleCharChar or EscapeChar;

    private static void AppendLiteral(StringBuilder pattern, char value)
    {
        // Escapes %, _ and backslash; a * or ? that reaches here is already literal in LIKE.
        if (value is SqlAnyChars or SqlSingleChar or EscapeChar)
        {
            pattern.Append(EscapeChar);
        }

        pattern.Append(value);
    }
}
}
