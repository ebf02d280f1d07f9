/*
 * Converts a stored file version to another format through the document service and reports which
 * extension pairs may be converted. Convert gives the converter a link URL built from a site
 * setting and the item's VersionUid, gets back the converted file's URI, and then downloads those
 * bytes over HTTP. CanConvert and GetConversionFormats both read the static AllowedFormats table.
 * A source extension chooses its kind by appearing in that kind's Openable set, and the target
 * must be in the same kind's Convertible set.
 */
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Helpers;

namespace Storage.Server.Services.Impl.Files;

public sealed class ConvertFileService : IConvertFileService
{
    private readonly IDocumentService _documentService;
    private readonly IMessageSettingsService _messageSettingsService;

    public ConvertFileService(
        IMessageSettingsService messageSettingsService,
        IDocumentService documentService)
    {
        _messageSettingsService = messageSettingsService;
        _documentService = documentService;
    }

    public byte[] Convert(LinkItem singleCall, string fileType, string outputType, string name)
    {
        ArgumentNullException.ThrowIfNull(singleCall);

        // The converter receives a URL to the Link endpoint for this version, not the file content
        // itself.
        var url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.ApiUrlDefault) +
                  "/api/v1/Link?uid=" +
                  singleCall.VersionUid;
        
        // A new Guid key is made on every call, so repeated requests for the same version never
        // share a key; for example, name "report" with outputType "pdf" gives the title
        // "report.pdf".
        var options = new ConvertFile
        {
            Async = false,
            FileType = fileType,
            Key = Guid.NewGuid().ToString(),
            OutputType = outputType,
            Title = name + '.' + outputType,
            Url = url
        };

        var convertedUri = _documentService.GetConvertedUri(options);
        byte[] fileBytes = null;
        using (var handler = new HttpClientHandler { SslProtocols = SslHelpers.GetSslProtocols() })
        {
            // Manual means the handler picks no client certificate on its own, and none is added
            // here.
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;

            using (var httpClient = new HttpClient(handler))
            {
                // Blocks on the async calls; a non-success status code throws instead of returning
                // the response body as the converted file.
                fileBytes = httpClient.GetAsync(convertedUri)
                    .Result.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().Result;
            }
        }

        // Stays null only if the download throws, and in that case the exception propagates
        // instead.
        return fileBytes;
    }

    /// <summary>
    /// Определяет, можно ли конвертировать файл указанного типа в нужный формат
    /// </summary>
    /// <param name="fileType">Текущее расширение файла для конвертации</param>
    /// <param name="outputType">Необходимое расширение файла</param>
    /// <returns>True, если доступна конвертация</returns>
    public bool CanConvert(string fileType, string outputType)
    {
        // Example: CanConvert("DOCX", "pdf") lower-cases the source to "docx", which maps to Word,
        // and "pdf" is in Word's Convertible set, so the result is true.
        var kind = DetectKind(fileType);
        if (kind == DocumentKind.Unknown)
            return false;
        
        // Only the source extension is lower-cased; the sets use the default case-sensitive
        // comparer, so an outputType of "PDF" returns false.
        return AllowedFormats[kind].Convertible.Contains(outputType);
    }

    public ConversionFormatsModel GetConversionFormats()
    {
        // Returns sorted list copies, so callers never get the shared static sets themselves.
        return new ConversionFormatsModel
        {
            Kinds = AllowedFormats.ToDictionary(
                x => x.Key,
                x => new ConversionKindFormats
                {
                    Openable = x.Value.Openable.OrderBy(v => v).ToList(),
                    Convertible = x.Value.Convertible.OrderBy(v => v).ToList()
                })
        };
    }

    /// <summary>
    /// Возвращает список поддерживаемых для работы расширений
    /// </summary>
    private static readonly Dictionary<DocumentKind, (HashSet<string> Openable, HashSet<string> Convertible)> AllowedFormats = new()
    {
        [DocumentKind.Word] = (
            Openable: new HashSet<string> { "doc", "docx", "dotx", "odt", "rtf", "txt", "pdf" },
            Convertible: new HashSet<string> { "docx", "dotx", "odt", "ott", "rtf", "txt", "fb2", "epub", "html", "pdf", "jpg", "png" }
        ),
        [DocumentKind.Spreadsheet] = (
            Openable: new HashSet<string> { "xls", "xlsx", "xltx", "ods", "csv" },
            Convertible: new HashSet<string> { "xlsx", "xltx", "ods", "ots", "csv", "pdf", "jpg", "png" }
        ),
        [DocumentKind.Presentation] = (
            Openable: new HashSet<string> { "ppt", "pptx", "odp" },
            Convertible: new HashSet<string> { "pptx", "ppsx", "potx", "odp", "otp", "pdf", "jpg", "png" }
        )
    };

    /// <summary>
    /// Returns the first kind whose Openable set contains the lower-cased extension; the Openable
    /// sets share no entry, so dictionary order does not change the result; null, empty or blank
    /// input gives Unknown.
    /// </summary>
    private static DocumentKind DetectKind(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return DocumentKind.Unknown;

        extension = extension.ToLowerInvariantLocal();

        foreach (var pair in AllowedFormats)
        {
            if (pair.Value.Openable.Contains(extension))
                return pair.Key;
        }

        return DocumentKind.Unknown;
    }
}
