/*
 * Reads an uploaded CSV stream with the encoding, column separator and text qualifier chosen by
 * the user, using CsvHelper with header handling turned off. Every record is collected into memory
 * as raw strings. Headers are then taken from the first record or generated as numbered names, and
 * data rows are tagged with their position in the file. Unsupported settings throw a BadRequest
 * with a readable message, while malformed content, undecodable bytes, empty files and bad headers
 * all turn into the same invalid-CSV error code.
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

/// <summary>
/// Строка CSV-файла, отдельно от порядкового номера строки файла.
/// </summary>
internal sealed class UserImportCsvRow
{
    /// <summary>
    /// Номер строки в исходном файле, используемый в сообщениях об ошибках.
    /// </summary>
    public int SourceRowNumber { get; init; }

    /// <summary>
    /// The array the parser creates here is the one UserImportSession.ClearPasswords later
    /// overwrites in place.
    /// </summary>
    public IReadOnlyList<string> Values { get; init; } = null!;
}

/// <summary>
/// Результат чтения выбранного пользователем CSV-файла.
/// </summary>
internal sealed class UserImportCsvDocument
{
    /// <summary>
    /// Has one entry per column of the first record.
    /// </summary>
    public IReadOnlyList<string> Headers { get; init; } = null!;

    public IReadOnlyList<UserImportCsvRow> Rows { get; init; } = null!;
}

/// <summary>
/// Реализация парсера CSV.
/// </summary>
internal sealed class UserImportCsvParser : IUserImportCsvParser
{
    /// <summary>
    /// Runs once per process so that Encoding.GetEncoding can supply the legacy code pages that
    /// ResolveEncoding requests.
    /// </summary>
    static UserImportCsvParser()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The whole file is buffered before it is returned. The caller keeps ownership of the stream,
    /// because the reader is opened with leaveOpen.
    /// </summary>
    public async Task<UserImportCsvDocument> ParseAsync(
        Stream stream,
        UserImportSettingsDto settings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(settings);

        // Settings are resolved before any byte is read, so an unsupported option fails fast with
        // its own message.
        var encoding = ResolveEncoding(settings.Encoding);
        var separator = ResolveSeparator(settings.ColumnSeparator);
        var qualifier = ResolveQualifier(settings.TextQualifier);

        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = separator,
            Quote = qualifier,
            Escape = qualifier,
            HasHeaderRecord = false,
            DetectColumnCountChanges = true,
            IgnoreBlankLines = false,
            TrimOptions = TrimOptions.None
        };

        // Одинарный пробел является разделителем только по явному выбору пользователя.
        // Пустые ячейки сохраняются во всех режимах.
        if (settings.ColumnSeparator == UserImportColumnSeparator.Space)
        {
            // With no whitespace characters configured, a space is not treated as trimmable and
            // can act as the delimiter.
            configuration.WhiteSpaceChars = Array.Empty<char>();
        }

        try
        {
            // A byte order mark in the file overrides the chosen encoding.
            using var reader = new StreamReader(
                stream,
                encoding,
                detectEncodingFromByteOrderMarks: true,
                bufferSize: 16 * 1024,
                leaveOpen: true);

            using var csv = new CsvReader(reader, configuration);
            var records = new List<string[]>();

            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null record is stored as an empty array, which the column-count check below
                // rejects if it comes first.
                records.Add(csv.Parser.Record?.ToArray() ?? Array.Empty<string>());
            }

            if (records.Count == 0)
            {
                throw InvalidCsv();
            }

            var columnCount = records[0].Length;
            if (columnCount == 0)
            {
                throw InvalidCsv();
            }

            // For example, without headers and with 3 columns, the names are "Колонка 1" to
            // "Колонка 3". With headers, each cell is trimmed and a null cell becomes empty.
            var headers = settings.FirstRowContainsHeaders
                ? records[0].Select(x => x?.Trim() ?? string.Empty).ToArray()
                : Enumerable.Range(1, columnCount).Select(x => $"Колонка {x}").ToArray();

            // Blank headers are rejected, and so are headers that match case-insensitively after
            // trimming, such as "Email" and " email ".
            if (headers.Any(string.IsNullOrWhiteSpace)
                || headers.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            {
                throw InvalidCsv();
            }

            // Row numbers are 1-based file lines: with headers, the first data record (index 0)
            // gets 0 + 1 + 1 = 2.
            var offset = settings.FirstRowContainsHeaders ? 1 : 0;
            var rows = records
                .Skip(offset)
                .Select((values, index) => new UserImportCsvRow
                {
                    SourceRowNumber = index + offset + 1,
                    Values = values
                })
                .ToArray();

            // A file that holds only a header row is rejected.
            if (rows.Length == 0)
            {
                throw InvalidCsv();
            }

            return new UserImportCsvDocument
            {
                Headers = headers,
                Rows = rows
            };
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is CsvHelperException || exception is DecoderFallbackException)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 64006, "USER_IMPORT_INVALID_CSV");
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and null counts as unsupported. Each encoding throws on
    /// invalid bytes instead of substituting characters, which is what makes
    /// DecoderFallbackException reachable in ParseAsync.
    /// </summary>
    internal static Encoding ResolveEncoding(string? code)
    {
        return (code ?? string.Empty).ToLowerInvariant() switch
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
    }

    internal static string ResolveSeparator(UserImportColumnSeparator separator)
    {
        return separator switch
        {
            UserImportColumnSeparator.Comma => ",",
            UserImportColumnSeparator.Semicolon => ";",
            UserImportColumnSeparator.Colon => ":",
            UserImportColumnSeparator.Tab => "\t",
            UserImportColumnSeparator.Space => " ",
            _ => throw BadRequest("Выбран неподдерживаемый разделитель колонок.")
        };
    }

    /// <summary>
    /// The same character also serves as the escape character in ParseAsync.
    /// </summary>
    internal static char ResolveQualifier(UserImportTextQualifier qualifier)
    {
        return qualifier switch
        {
            UserImportTextQualifier.DoubleQuote => '"',
            UserImportTextQualifier.SingleQuote => '\'',
            _ => throw BadRequest("Выбран неподдерживаемый ограничитель текста.")
        };
    }

    private static ApiException BadRequest(string message)
    {
        return new ApiException(ApiStatusCode.BadRequest, message);
    }

    /// <summary>
    /// Produces the same status and error code as the catch block in ParseAsync.
    /// </summary>
    private static ApiException InvalidCsv()
    {
        return new ApiException(ApiStatusCode.BadRequest, 64006, "USER_IMPORT_INVALID_CSV");
    }
}
