/*
 * Checks user-chosen CSV settings by scoring the parsed records and rejecting the file when a
 * different reading scores clearly better. Evaluate rewards recognised headers, valid emails in
 * cells three to five, and well-formed names in the first two cells. Each check re-parses the same
 * bytes or text through TryEvaluate with one setting swapped: the other legacy code page, another
 * separator, or the other quote character. It throws InvalidCsv when that alternative looks
 * strongly structured and beats the selected Total by at least 16. ValidateHeaders instead
 * compares reading the first row as a header against reading it as data.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;

namespace Storage.Server.Controllers.Services.UserImport;

internal static class UserImportCsvSettingsValidator
{
    /// <summary>
    /// Header weights: each distinct mandatory field found in the header row adds 20, and any other
    /// recognised field adds 8.
    /// </summary>
    private const int MandatoryHeaderWeight = 20;
    private const int AdditionalHeaderWeight = 8;
    private const int ValidEmailWeight = 12;
    /// <summary>
    /// Per sampled row, a valid email adds 12, and a row of three or more cells without one loses
    /// 6.
    /// </summary>
    private const int MissingEmailPenalty = 6;
    /// <summary>
    /// Per name cell in the first two columns, the score is +4 if ScoreName accepts it and -8
    /// otherwise.
    /// </summary>
    private const int GoodNameWeight = 4;
    private const int BadNamePenalty = 8;
    /// <summary>
    /// Minimum lead an alternative reading needs over the selected one before the file is rejected.
    /// </summary>
    private const int SignificantScoreDifference = 16;
    /// <summary>
    /// Only the first five data rows after any header are scored.
    /// </summary>
    private const int MaximumScoredRows = 5;

    private static readonly int[] LegacyCodePages = [1251, 866];
    /// <summary>
    /// Characters that split a name into parts for the casing check; IsNameSeparator lists the same
    /// set.
    /// </summary>
    private static readonly char[] NameSeparators = [' ', '-', '\'', '’'];
    private static readonly UserImportColumnSeparator[] Separators =
    [
        UserImportColumnSeparator.Comma,
        UserImportColumnSeparator.Semicolon,
        UserImportColumnSeparator.Tab,
        UserImportColumnSeparator.Pipe,
        UserImportColumnSeparator.Space
    ];

    /// <summary>
    /// selectedRecords are the records already parsed with the chosen settings; contentOffset bytes
    /// at the start of the segment are skipped whenever the bytes are decoded again.
    /// </summary>
    internal static void Validate(ArraySegment<byte> content, int contentOffset, Encoding selectedEncoding,
        UserImportSettingsDto settings, IReadOnlyList<string[]> selectedRecords, bool wasNested,
        CancellationToken cancellationToken)
    {
        var selectedScore = Evaluate(selectedRecords, settings.FirstRowContainsHeaders);

        // The encoding, separator and qualifier checks run unless wasNested is true and the first
        // row is declared a header; the header check always runs.
        if (wasNested == false || settings.FirstRowContainsHeaders == false)
        {
            // Decoded once here and shared by the separator and qualifier checks, which vary only
            // the parsing and not the decoding.
            var selectedText = selectedEncoding.GetString(content.Array!, content.Offset + contentOffset, content.Count - contentOffset);
            ValidateLegacyEncoding(content, contentOffset, selectedEncoding, settings, selectedScore, cancellationToken);
            ValidateSeparator(selectedText, settings, selectedScore, cancellationToken);
            ValidateQualifier(selectedText, settings, selectedScore, cancellationToken);
        }

        ValidateHeaders(selectedRecords, settings.FirstRowContainsHeaders, selectedScore);
    }

    private static void ValidateLegacyEncoding(ArraySegment<byte> content, int contentOffset, Encoding selectedEncoding,
        UserImportSettingsDto settings, UserImportCsvFormatScore selectedScore, CancellationToken cancellationToken)
    {
        // Applies only when the chosen encoding is one of the legacy code pages; the alternative
        // is the other page in the list.
        if (LegacyCodePages.Contains(selectedEncoding.CodePage) == false)
            return;

        var alternative = LegacyCodePages
            .Where(x => x != selectedEncoding.CodePage)
            .Select(x => Encoding.GetEncoding(x, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback))
            .Select(x => TryEvaluate(content, contentOffset, x, settings.ColumnSeparator, settings.TextQualifier,
                settings.FirstRowContainsHeaders, cancellationToken))
            .Where(x => x != null)
            .OrderByDescending(x => x!.Total)
            .FirstOrDefault();

        if (alternative == null)
            return;

        // Example: with five sampled rows, an alternative whose ten names all pass scores 10×4 =
        // 40, and a selection whose ten names all fail scores 10×-8 = -80. That is a lead of 120,
        // with the selected score at or below zero, which counts as name corruption if the
        // alternative rows are strongly positional.
        var significant = alternative.Total - selectedScore.Total >= SignificantScoreDifference;
        var validColumns = alternative.HasMandatoryHeaders && alternative.HeaderMatches >= 3;
        var silentNameCorruption = alternative.HasStrongPositionalData &&
                                   alternative.NameScore - selectedScore.NameScore >= SignificantScoreDifference &&
                                   selectedScore.NameScore <= 0;

        if (significant && (validColumns || silentNameCorruption))
            throw UserImportCsvParser.InvalidCsv();
    }

    private static void ValidateSeparator(string selectedText, UserImportSettingsDto settings,
        UserImportCsvFormatScore selectedScore, CancellationToken cancellationToken)
    {
        // A width above 1 means the chosen separator already split the first row, so other
        // separators are tried only when everything landed in one column.
        if (selectedScore.Width != 1)
            return;

        var alternative = Separators
            .Where(x => x != settings.ColumnSeparator)
            .Select(x => TryEvaluate(selectedText, x, settings.TextQualifier, settings.FirstRowContainsHeaders, cancellationToken))
            .Where(IsStrongAlternative)
            .OrderByDescending(x => x!.Total)
            .FirstOrDefault();

        // Example: comma chosen for semicolon-separated text gives width 1; if the semicolon
        // reading has width 4, a full mandatory header set and a lead of 16 or more, the file is
        // rejected.
        if (alternative != null && alternative.Width > 1 && alternative.Total - selectedScore.Total >= SignificantScoreDifference)
            throw UserImportCsvParser.InvalidCsv();
    }

    private static void ValidateQualifier(string selectedText, UserImportSettingsDto settings,
        UserImportCsvFormatScore selectedScore, CancellationToken cancellationToken)
    {
        // Only the two quote characters are compared; any setting other than DoubleQuote is tested
        // against DoubleQuote.
        var alternativeQualifier = settings.TextQualifier == UserImportTextQualifier.DoubleQuote
            ? UserImportTextQualifier.SingleQuote
            : UserImportTextQualifier.DoubleQuote;
        var oppositeQualifier = UserImportCsvParser.ResolveQualifier(alternativeQualifier);
        if (selectedText.Contains(oppositeQualifier) == false)
            return;

        var alternativeScore = TryEvaluate(selectedText, settings.ColumnSeparator, alternativeQualifier,
            settings.FirstRowContainsHeaders, cancellationToken);
        if (IsStrongAlternative(alternativeScore) && alternativeScore!.Width > 1 &&
            alternativeScore.Total - selectedScore.Total >= SignificantScoreDifference)
            throw UserImportCsvParser.InvalidCsv();
    }

    private static void ValidateHeaders(IReadOnlyList<string[]> records, bool firstRowContainsHeaders,
        UserImportCsvFormatScore selectedScore)
    {
        // Declared headerless: if reading the first row as a header yields all three mandatory
        // fields and the remaining rows are strongly positional, the first row was a header and
        // the file is rejected.
        if (firstRowContainsHeaders == false)
        {
            var headerInFirstRow = Evaluate(records, true);
            if (headerInFirstRow.HasMandatoryHeaders && headerInFirstRow.HeaderMatches >= 3 &&
                headerInFirstRow.HasStrongPositionalData)
                throw UserImportCsvParser.InvalidCsv();

            return;
        }

        // Declared header: nothing to check with fewer than two records, or when any header cell
        // was recognised.
        if (records.Count < 2 || selectedScore.HeaderMatches > 0)
            return;

        // No header cell matched, so the first row is re-scored as data; if the sampled rows, that
        // row included, all look like clean name, name, email records, the declared header is
        // really data.
        if (Evaluate(records, false).HasStrongPositionalData)
            throw UserImportCsvParser.InvalidCsv();
    }

    /// <summary>
    /// An alternative counts only with a full mandatory header set or strongly positional data;
    /// null from a failed parse never counts.
    /// </summary>
    private static bool IsStrongAlternative(UserImportCsvFormatScore? score) =>
        score != null && (score.HasMandatoryHeaders && score.HeaderMatches >= 3 || score.HasStrongPositionalData);

    private static UserImportCsvFormatScore? TryEvaluate(ArraySegment<byte> content, int contentOffset, Encoding encoding,
        UserImportColumnSeparator separator, UserImportTextQualifier qualifier, bool firstRowContainsHeaders,
        CancellationToken cancellationToken)
    {
        try
        {
            // Decoding sits inside the try, so DecoderFallbackException from the strict encodings
            // is caught along with CSV errors.
            var text = encoding.GetString(content.Array!, content.Offset + contentOffset, content.Count - contentOffset);
            return TryEvaluate(text, separator, qualifier, firstRowContainsHeaders, cancellationToken);
        }
        catch (Exception ex) when (ex is CsvHelperException or DecoderFallbackException)
        {
            return null;
        }
    }

    private static UserImportCsvFormatScore? TryEvaluate(string text, UserImportColumnSeparator separator,
        UserImportTextQualifier qualifier, bool firstRowContainsHeaders, CancellationToken cancellationToken)
    {
        try
        {
            using var reader = new StringReader(text);
            using var csv = new CsvReader(reader, CreateConfiguration(separator, qualifier), false);
            var records = new List<string[]>();
            // Every record is read, so the column-count check covers the whole text and not just
            // the scored rows; cancellation is checked once per record.
            while (csv.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                records.Add(csv.Parser.Record?.ToArray() ?? Array.Empty<string>());
            }

            // An empty parse yields null, which the callers treat as no alternative.
            return records.Count == 0 ? null : Evaluate(records, firstRowContainsHeaders);
        }
        catch (CsvHelperException)
        {
            return null;
        }
    }

    private static CsvConfiguration CreateConfiguration(UserImportColumnSeparator separator, UserImportTextQualifier qualifier)
    {
        // CsvHelper is told there is no header, so record 0 is always the first line. The
        // qualifier doubles as its own escape, blank lines are kept and cells are not trimmed.
        // DetectColumnCountChanges makes a row with a different cell count throw, which fails that
        // reading.
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = UserImportCsvParser.ResolveSeparator(separator),
            Quote = UserImportCsvParser.ResolveQualifier(qualifier),
            Escape = UserImportCsvParser.ResolveQualifier(qualifier),
            HasHeaderRecord = false,
            DetectColumnCountChanges = true,
            IgnoreBlankLines = false,
            TrimOptions = TrimOptions.None
        };
        // With a space delimiter the space must not also count as trimmable whitespace, so the
        // whitespace set is emptied.
        if (separator == UserImportColumnSeparator.Space)
            configuration.WhiteSpaceChars = Array.Empty<char>();
        return configuration;
    }

    internal static UserImportCsvFormatScore Evaluate(IReadOnlyList<string[]> records, bool firstRowContainsHeaders)
    {
        // Width is the first record's cell count, header row included.
        var width = records.Count == 0 ? 0 : records[0].Length;
        var headerMatches = 0;
        var mandatoryHeaders = 0;
        var total = 0;

        if (firstRowContainsHeaders && records.Count > 0)
        {
            // Distinct collapses repeated fields, such as two cells that both resolve to
            // FirstName, so each field counts once.
            var headers = records[0]
                .Select(x => UserImportHeaderResolver.SuggestField(x?.Trim() ?? string.Empty))
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Distinct()
                .ToArray();
            headerMatches = headers.Length;
            mandatoryHeaders = headers.Count(IsMandatoryField);
            total += mandatoryHeaders * MandatoryHeaderWeight;
            total += (headerMatches - mandatoryHeaders) * AdditionalHeaderWeight;
        }

        var firstDataIndex = firstRowContainsHeaders ? 1 : 0;
        // Example: 12 records with a header give min(5, 11) = 5 sampled rows; a lone header row
        // gives 0.
        var sampledRows = Math.Min(MaximumScoredRows, Math.Max(0, records.Count - firstDataIndex));
        var validEmails = 0;
        var goodNames = 0;
        var badNames = 0;
        var nameScore = 0;

        foreach (var record in records.Skip(firstDataIndex).Take(sampledRows))
        {
            // The first two cells are scored as names whether or not there is a header; a one-cell
            // row scores one name.
            for (var i = 0; i < Math.Min(2, record.Length); i++)
            {
                var score = ScoreName(record[i]);
                nameScore += score;
                if (score > 0)
                    goodNames++;
                else
                    badNames++;
            }

            // An email in any of cells three to five counts once per row.
            if (record.Skip(2).Take(3).Any(IsValidEmail))
            {
                validEmails++;
                total += ValidEmailWeight;
            }
            else if (record.Length >= 3)
            {
                total -= MissingEmailPenalty;
            }
        }
        total += nameScore;

        // Strong positional data needs a width of 3 to 7 and every sampled row to have two
        // accepted names and an email. Example: a header resolving to FirstName, LastName, Email
        // and GroupNames, plus five clean rows, scores 3×20 + 8 + 5×12 + 10×4 = 168.
        return new UserImportCsvFormatScore
        {
            Total = total,
            Width = width,
            HeaderMatches = headerMatches,
            MandatoryHeaders = mandatoryHeaders,
            SampledRows = sampledRows,
            ValidEmails = validEmails,
            GoodNames = goodNames,
            BadNames = badNames,
            NameScore = nameScore,
            HasStrongPositionalData = width is >= 3 and <= 7 && sampledRows > 0 && validEmails == sampledRows &&
                                      goodNames == sampledRows * 2 && badNames == 0
        };
    }

    /// <summary>
    /// Returns +4 or -8. A name fails when empty, letterless, containing any character that is not
    /// a letter, combining mark or separator, or having a part with odd casing. For example,
    /// 'Anne-Marie' passes, 'J0hn' fails on the digit and 'jOHN' fails on casing.
    /// </summary>
    private static int ScoreName(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return -BadNamePenalty;

        var letters = 0;
        var invalid = 0;
        foreach (var c in text)
        {
            var category = char.GetUnicodeCategory(c);
            if (category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
                UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter)
                letters++;
            else if (category == UnicodeCategory.NonSpacingMark ||
                     category == UnicodeCategory.SpacingCombiningMark ||
                     IsNameSeparator(c))
                continue;
            else
                invalid++;
        }

        if (letters == 0 || invalid > 0)
            return -BadNamePenalty;

        var parts = text.Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.All(HasNaturalCasing) == false)
            return -BadNamePenalty;

        return GoodNameWeight;
    }

    /// <summary>
    /// A part with fewer than two letters always passes; otherwise it must be all upper, all lower
    /// or capitalised, so 'McDonald' fails.
    /// </summary>
    private static bool HasNaturalCasing(string value)
    {
        var letters = value.Where(char.IsLetter).ToArray();
        if (letters.Length < 2)
            return true;

        return letters.All(char.IsUpper) || letters.All(char.IsLower) ||
               char.IsUpper(letters[0]) && letters.Skip(1).All(char.IsLower);
    }

    private static bool IsNameSeparator(char value) => value is ' ' or '-' or '\'' or '’';

    /// <summary>
    /// The parsed address must equal the trimmed input, ignoring case, which rejects display-name
    /// forms whose parsed Address is only part of the text.
    /// </summary>
    private static bool IsValidEmail(string value)
    {
        var candidate = value?.Trim();
        return string.IsNullOrEmpty(candidate) == false &&
               MailAddress.TryCreate(candidate, out var address) &&
               string.Equals(address.Address, candidate, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMandatoryField(UserImportField field) =>
        field is UserImportField.FirstName or UserImportField.LastName or UserImportField.Email;
}
