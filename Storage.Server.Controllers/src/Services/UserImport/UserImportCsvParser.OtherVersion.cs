/*
 * Turns an uploaded CSV stream into a header list and numbered data rows, using the encoding,
 * delimiter and qualifier chosen in the import settings. The whole upload is buffered in memory, a
 * UTF-8 BOM is checked and skipped, and CsvHelper reads every record as raw strings. When each
 * line came out as one field, the rows are parsed a second time as CSV to unwrap fully quoted
 * lines. Parse and decoding failures, and every shape rule (empty file, duplicate headers, rows
 * wider than the header, no data rows), end as the same bad-request error.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Controllers.Models.V1.UserImport;

namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class UserImportCsvRow
{
    public int SourceRowNumber { get; init; }

    public IReadOnlyList<string>? Values { get; init; }
}

internal sealed class UserImportCsvDocument
{
    public IReadOnlyList<string> Headers { get; init; } = null!;

    public IReadOnlyList<UserImportCsvRow> Rows { get; init; } = null!;
}

internal sealed class UserImportCsvParser : IUserImportCsvParser
{
    /// <summary>
    /// Registering the code pages provider makes the 1251, 866 and koi8-r encodings available to
    /// Encoding.GetEncoding on .NET Core; the static constructor runs it once before first use.
    /// </summary>
    static UserImportCsvParser() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public async Task<UserImportCsvDocument> ParseAsync(Stream stream, UserImportSettingsDto settings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(settings);

        var encoding = ResolveEncoding(settings.Encoding);
        var delimiter = ResolveSeparator(settings.ColumnSeparator);
        var qualifier = ResolveQualifier(settings.TextQualifier);
        // Headers are handled here rather than by CsvHelper, so every line arrives as a plain
        // record. Without a header row, CsvHelper itself rejects rows whose field count differs
        // from the first.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = delimiter,
            Quote = qualifier,
            Escape = qualifier,
            HasHeaderRecord = false,
            DetectColumnCountChanges = !settings.FirstRowContainsHeaders,
            IgnoreBlankLines = false,
            TrimOptions = TrimOptions.None
        };

        if (settings.ColumnSeparator == UserImportColumnSeparator.Space)
        {
            // Clearing the whitespace set keeps the space delimiter from also being treated as
            // trimmable whitespace.
            config.WhiteSpaceChars = [];
        }
        try
        {
            using var contentStream = new MemoryStream();
            // The upload is copied into memory so the same bytes can be read here and passed to
            // the settings validator afterwards.
            await stream.CopyToAsync(contentStream, cancellationToken).ConfigureAwait(false);
            contentStream.TryGetBuffer(out var content);
            // Returns how many leading bytes to skip: 3 when a UTF-8 BOM is present, otherwise 0.
            var contentOffset = ValidateEncoding(content, encoding);
            using var inputStream = new MemoryStream(
                content.Array!,
                content.Offset + contentOffset,
                content.Count - contentOffset,
                writable: false,
                publiclyVisible: false);
            // BOM detection is off so the encoding from the settings is always used; the BOM was
            // already skipped above.
            using var reader = new StreamReader(
                inputStream,
                encoding,
                detectEncodingFromByteOrderMarks: false,
                bufferSize: 16 * 1024,
                leaveOpen: false);
            using var csv = new CsvReader(reader, config, leaveOpen: false);

            var records = new List<string[]>();
            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null record becomes an empty array, so later width checks see length 0 rather
                // than null.
                records.Add(csv.Parser.Record?.ToArray() ?? []);
            }
            if (records.Count == 0)
            {
                throw InvalidCsv();
            }

            var width = records[0].Length;
            if (width == 0)
            {
                throw InvalidCsv();
            }
            List<string[]>? nestedRecords = null;
            // A width of 1 can mean each whole line was wrapped in qualifiers, for example the
            // line "a,b,c" read as the single field a,b,c; the second parse splits it into three
            // columns.
            var usedNestedParsing = width == 1 && TryParseNestedRecords(
                records,
                config,
                settings.FirstRowContainsHeaders,
                out nestedRecords);
            if (usedNestedParsing)
            {
                records = nestedRecords!;
                width = records[0].Length;
            }

            UserImportCsvSettingsValidator.Validate(
                content,
                contentOffset,
                encoding,
                settings,
                records,
                usedNestedParsing,
                cancellationToken);

            // Without a header row, placeholder names are numbered from 1 up to the first row's
            // width.
            var headers = settings.FirstRowContainsHeaders
                ? NormalizeHeaders(records[0])
                : Enumerable.Range(1, width).Select(x => $"Колонка {x}").ToArray();
            if (settings.FirstRowContainsHeaders && HasDuplicateNamedHeaders(records[0]))
            {
                throw InvalidCsv();
            }
            // With headers, shorter data rows are padded below, but a row with more fields than
            // the header has no column name and is rejected.
            if (settings.FirstRowContainsHeaders && records.Skip(1).Any(values => values.Length > width))
            {
                throw InvalidCsv();
            }
            var offset = settings.FirstRowContainsHeaders ? 1 : 0;

            // SourceRowNumber is 1-based and counts the header row, so with headers the first data
            // row (index 0) gets 2, and without headers it gets 1.
            var rows = records.Skip(offset)
                .Select((values, index) => new UserImportCsvRow
                {
                    SourceRowNumber = index + offset + 1,
                    Values = settings.FirstRowContainsHeaders ? PadRight(values, width) : values
                })
                .ToArray();
            // A file holding only a header row reaches this check with no data rows.
            if (rows.Length == 0)
            {
                throw InvalidCsv();
            }

            return new UserImportCsvDocument { Headers = headers, Rows = rows };
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception ex) when (ex is CsvHelperException or DecoderFallbackException)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 64006, "USER_IMPORT_INVALID_CSV");
        }
    }

    /// <summary>
    /// A BOM is accepted only when the chosen encoding is UTF-8. For example, the bytes EF BB BF
    /// followed by data with windows-1251 selected are rejected.
    /// </summary>
    private static int ValidateEncoding(ArraySegment<byte> content, Encoding encoding)
    {
        var hasUtf8Bom = content.Count >= 3 &&
            content.Array![content.Offset] == 0xEF &&
            content.Array[content.Offset + 1] == 0xBB &&
            content.Array[content.Offset + 2] == 0xBF;
        if (hasUtf8Bom && encoding.CodePage != Encoding.UTF8.CodePage)
        {
            throw InvalidCsv();
        }

        return hasUtf8Bom ? 3 : 0;
    }

    /// <summary>
    /// Matching is case-insensitive, and null falls through to the unsupported-encoding error. Each
    /// encoding throws on invalid bytes instead of substituting characters.
    /// </summary>
    internal static Encoding ResolveEncoding(string? code) => (code ?? string.Empty).ToLowerInvariant() switch
    {
        "utf-8" => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
        "ascii" => Encoding.GetEncoding(
            20127,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback),
        "windows-1251" => Encoding.GetEncoding(
            1251,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback),
        "cp-866" => Encoding.GetEncoding(
            866,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback),
        "koi8-r" => Encoding.GetEncoding(
            "koi8-r",
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback),
        _ => throw BadRequest("Выбрана неподдерживаемая кодировка.")
    };

    internal static string ResolveSeparator(UserImportColumnSeparator separator) => separator switch
    {
        UserImportColumnSeparator.Comma => ",",
        UserImportColumnSeparator.Semicolon => ";",
        UserImportColumnSeparator.Colon => ":",
        UserImportColumnSeparator.Tab => "\t",
        UserImportColumnSeparator.Space => " ",
        _ => throw BadRequest("Выбран неподдерживаемый разделитель колонок.")
    };

    internal static char ResolveQualifier(UserImportTextQualifier qualifier) => qualifier switch
    {
        UserImportTextQualifier.DoubleQuotation => '"',
        UserImportTextQualifier.SingleQuotation => '\'',
        _ => throw BadRequest("Выбран неподдерживаемый ограничитель текста.")
    };

    /// <summary>
    /// Only applies when every row has exactly one field and the first row reparses as exactly one
    /// record; otherwise the caller keeps the original records.
    /// </summary>
    private static bool TryParseNestedRecords(IReadOnlyList<string[]> records, CsvConfiguration configuration,
        bool firstRowContainsHeaders, out List<string[]>? nestedRecords)
    {
        nestedRecords = null;
        if (records.Any(row => row.Length != 1) ||
            !TryParseNestedRecord(records[0][0], configuration, out var firstRecord))
        {
            return false;
        }
        if (firstRecord.Length <= 1)
        {
            // A first row that unwraps to one field but unwraps again into headers containing last
            // name, first name and phone number is quoted twice, which is rejected rather than
            // imported as a single column.
            if (firstRowContainsHeaders && firstRecord.Length == 1 &&
                TryParseNestedRecord(firstRecord[0], configuration, out var headerRecord) &&
                HasMandatoryImportHeaders(ResolveHeaderFields(headerRecord)))
            {
                throw InvalidCsv();
            }
            return false;
        }
        // With headers, the unwrapped first row must match at least two known import fields before
        // the rows are treated as wrapped.
        if (firstRowContainsHeaders && ResolveHeaderFields(firstRecord).Count < 2)
        {
            return false;
        }
        // Without headers, every line must contain the qualifier character, so plain single-column
        // files are left as they are.
        if (!firstRowContainsHeaders && records.Any(x => x[0]?.Contains(configuration.Quote) != true))
        {
            return false;
        }

        var parsed = new List<string[]>(records.Count) { firstRecord };
        // Without headers, a multi-field first row is enough to count as multi-column; with
        // headers, at least one data row must also split.
        var multiColumn = !firstRowContainsHeaders;
        var ragged = false;
        var expectedWidth = firstRecord.Length;
        foreach (var row in records.Skip(1))
        {
            if (!TryParseNestedRecord(row[0], configuration, out var record))
            {
                // A line that fails to reparse, or is wider than the first, makes the whole file
                // invalid once the loop ends.
                ragged = true;
                continue;
            }
            multiColumn |= record.Length > 1;
            ragged |= record.Length > expectedWidth;
            parsed.Add(record);
        }
        if (!multiColumn)
        {
            return false;
        }
        if (ragged)
        {
            throw InvalidCsv();
        }
        if (firstRowContainsHeaders && HasDuplicateNamedHeaders(firstRecord))
        {
            throw InvalidCsv();
        }
        if (!firstRowContainsHeaders)
        {
            // Without headers, shorter rows are padded to the first row's width; rows wider than
            // that were already rejected as ragged.
            parsed = parsed.Select(x => PadRight(x, expectedWidth)).ToList();
        }

        nestedRecords = parsed;
        return true;
    }

    /// <summary>
    /// Reparses one field with the same configuration and succeeds only when it yields exactly one
    /// record; a parse exception or a second record returns false.
    /// </summary>
    private static bool TryParseNestedRecord(string value, CsvConfiguration configuration, out string[] record)
    {
        record = null!;
        try
        {
            using var stringReader = new StringReader(value);
            using var nested = new CsvReader(stringReader, configuration, leaveOpen: false);
            if (!nested.Read())
            {
                return false;
            }
            record = nested.Parser.Record?.ToArray() ?? [];
            return !nested.Read();
        }
        catch (CsvHelperException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims each header, keeps only those that SuggestField maps to a field, and returns the
    /// distinct fields.
    /// </summary>
    private static HashSet<UserImportField> ResolveHeaderFields(IReadOnlyList<string> headers) =>
        headers.Select(x => x?.Trim() ?? string.Empty).Select(UserImportHeaderResolver.SuggestField)
            .Where(x => x.HasValue).Select(x => x!.Value).ToHashSet();

    /// <summary>
    /// Blank headers get a numbered placeholder from their 1-based position, so the second column
    /// of "Name, ,Phone" becomes "Колонка 2"; other headers are trimmed.
    /// </summary>
    private static string[] NormalizeHeaders(IReadOnlyList<string> headers) =>
        headers.Select((header, index) => string.IsNullOrWhiteSpace(header)
            ? $"Колонка {index + 1}"
            : header.Trim()).ToArray();

    /// <summary>
    /// Callers pass only rows no wider than width. For example, ["a","b"] with width 4 becomes
    /// ["a","b","",""], and a row already at full width is returned as is.
    /// </summary>
    private static string[] PadRight(string[] values, int width)
    {
        if (values.Length == width)
        {
            return values;
        }

        var result = new string[width];
        Array.Copy(values, result, values.Length);
        Array.Fill(result, string.Empty, values.Length, width - values.Length);
        return result;
    }

    /// <summary>
    /// Names are compared trimmed and case-insensitively, so "Name" and " name " clash, while any
    /// number of blank headers are allowed.
    /// </summary>
    private static bool HasDuplicateNamedHeaders(IReadOnlyList<string> headers) =>
        headers.Select(x => x?.Trim() ?? string.Empty).Where(x => !string.IsNullOrWhiteSpace(x))
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1);

    private static bool HasMandatoryImportHeaders(IReadOnlySet<UserImportField> resolvedFields) =>
        resolvedFields.Contains(UserImportField.LastName) && resolvedFields.Contains(UserImportField.FirstName) &&
        resolvedFields.Contains(UserImportField.PhoneNumber);

    private static ApiException BadRequest(string message) =>
        new(ApiStatusCode.BadRequest, message);

    /// <summary>
    /// Shared by the shape checks in this class and by the catch in ParseAsync, so every CSV
    /// problem reaches the client as the same error code and key.
    /// </summary>
    internal static ApiException InvalidCsv() => new(ApiStatusCode.BadRequest,
        64006, "USER_IMPORT_INVALID_CSV");
}
