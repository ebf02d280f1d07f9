/*
 * Handles a document-indexing message. It loads the document's metadata and drops documents
 * outside the size range or whose file id was already processed. For supported extensions it asks
 * the document service to convert the file to text or CSV. The converter is given a URL built on a
 * short-lived read link saved in the link repository. The converted output is downloaded over
 * HTTP, whitespace-collapsed and passed to the search service, and a per-instance cache of file
 * ids keeps the same file from being reprocessed. Further helpers read text from presentations and
 * spreadsheets with the OpenXML SDK and index it directly.
 */
using System.Text;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Services;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentInfo = Storage.Server.Contracts.Entities.DocumentInfo;
using SharedStringTable = DocumentFormat.OpenXml.Spreadsheet.SharedStringTable;
using SheetData = DocumentFormat.OpenXml.Spreadsheet.SheetData;
using Task = System.Threading.Tasks.Task;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace Storage.Server.Processing.Handlers;

public sealed class IndexingDocumentMessageHandler : IMessageHandler<IndexingDocumentMessage>
{
    private readonly IFileService _fileService;
    private readonly IDocumentRepository _documentRepository;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IDocumentService _documentService;
    private readonly ISearchDocumentService _documentSearchService;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by the document's file id as a string. An entry is written after every attempt that
    /// gets past the extension check, so later messages for the same file return early while the
    /// cache holds it. The cache belongs to this handler instance only.
    /// </summary>
    private readonly ICache<string, string> _cache;
    
    public IndexingDocumentMessageHandler(IFileService fileService,
        IDocumentRepository documentRepository,
        ILinkItemRepository linkItemRepository,
        IMessageSettingsService messageSettingsService,
        IDocumentService documentService,
        ISearchDocumentService documentSearchService,
        ILogger<IndexingDocumentMessageHandler> logger)
    {
        _fileService = fileService;
        _documentRepository = documentRepository;
        _linkItemRepository = linkItemRepository;
        _messageSettingsService = messageSettingsService;
        _documentService = documentService;
        _documentSearchService = documentSearchService;
        _logger = logger;
        _cache = new Cache<string, string>(3600);
    }

    /// <summary>
    /// Entry point for the message bus. Failures from Process are logged again here and rethrown,
    /// so the caller still sees the original exception.
    /// </summary>
    public void Handle(IndexingDocumentMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        try
        {
            Process(message);
        }
        catch (System.Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
            throw;
        }
    }

    private void Process(IndexingDocumentMessage message)
    {
        // Upper size bound, 104857600 = 100 × 1024 × 1024. With the lower bound below, the
        // accepted range is 3 to 104857600 inclusive: a 2-byte document is skipped and a
        // 104857600-byte one is processed.
        var maxSizeIndexing = 104857600;
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Start indexing processing:{MessageDocumentId}", message.DocumentId);
        try
        {
            // GetShort takes a list, so a one-element list is passed and the first result taken;
            // no result means the document was not found.
            var doc = _documentRepository.GetShort(new List<long> { message.DocumentId }).FirstOrDefault();
            if (doc == null || doc.Size < 3 || doc.Size > maxSizeIndexing)
            {
                _logger.LogInformation("Size to low or doc not found");
                return;
            }

            // The key is the file id rather than the document id, so two documents sharing a file
            // id are indexed only once while the entry is cached.
            var key = doc.FileId.ToString();
            if (_cache.IsExists(key))
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("File already indexed {DocFileId};{DocName}", doc.FileId, doc.Name);
                return;
            }
            
            // A null result, or a result without a stream, ends processing before the cache write,
            // so a later message for this document tries again.
            var file = _fileService.GetByDocumentId(message.DocumentId);

            if(file?.Stream == null)
                return;

            // The extension comes from the stored file's MIME type. An unknown type yields an
            // empty extension and also returns before the key is cached.
            var ext = FileMimeType.GetExtension(file.File.MimeType);
            if (string.IsNullOrEmpty(ext))
            {
                _logger.LogInformation("Wrong file format");
                return;
            }

            // Spreadsheets (.xls, .xlsx) are requested as CSV output; every other format is
            // requested as txt.
            var convertType = "txt";
            if (ext is ".xls" or ".xlsx")
                convertType = "csv";

            // Unsupported extensions skip conversion but still reach the cache write below, so
            // they are not retried for the same file id.
            if (CanIndexing(ext))
            {
                // Saves a temporary read-only link to this document version (Version holds the
                // file id) for the requesting user, expiring ten minutes after creation. The saved
                // link's VersionUid becomes the uid query value in the URL handed to the
                // converter.
                var link = _linkItemRepository.Save(new LinkItem()
                {
                    AccessType = AccessType.Read,
                    EntityId = doc.Id,
                    EntityType = EntityTypes.Document,
                    LifeTime = LinkLifeTimeType.TimeLimit,
                    UserId = message.UserId,
                    Version = doc.FileId,
                    Uid = Guid.NewGuid().ToString(),
                    ExpirationDate = DateTime.UtcNow.AddMinutes(10),
                });

                // The program's own address as LinkService reads it: the internal API address, else SiteUrl.
                var url = _messageSettingsService.GetDefault(MessageKeys.ApiUrlInternal,
                              _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.ApiUrlDefault)) +
                          "/api/v1/Link?uid=" + link.VersionUid;

                // FileType is the document's extension with dots trimmed, so ".docx" becomes
                // "docx". Key is a fresh Guid on every attempt, and Async is false.
                var request = new ConvertFile()
                {
                    Async = false,
                    FileType = FileMimeType.GetExtensionSafe(doc.MimeType).Trim('.'),
                    Key = Guid.NewGuid().ToString(),
                    OutputType = convertType,
                    Title = doc.Name,
                    Url = url
                };

                // The stored file's stream is disposed when this block ends, whether conversion
                // succeeds or throws.
                using (file?.Stream)
                {
                    var convertedUrl = _documentService.GetConvertedUri(request);

                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation("Try convert file {DocName};{DocId};{DocFileId};aoi:{Url};convertedUrl:{ConvertedUrl}", doc.Name, doc.Id, doc.FileId, url, convertedUrl);

                    byte[]? bytes = null;
                    var httpClientHandler = new HttpClientHandler()
                    {
                        SslProtocols = SslHelpers.GetSslProtocols(),
                        ClientCertificateOptions = ClientCertificateOption.Manual
                    };

                    // The server certificate is accepted only when the platform reports no policy
                    // errors. With ClientCertificateOptions set to Manual, no client certificate
                    // is selected automatically.
                    httpClientHandler.ServerCertificateCustomValidationCallback =
                        (httpRequestMessage, cert, cetChain, policyErrors) => policyErrors == System.Net.Security.SslPolicyErrors.None;

                    using (var httpClient = new HttpClient(httpClientHandler))
                    {
                        // This blocks on the async calls because Handle is synchronous. A non-success
                        // HTTP status throws, so an error body is never indexed as text.
                        using var response = httpClient.GetAsync(convertedUrl).Result;
                        response.EnsureSuccessStatusCode();
                        bytes = response.Content.ReadAsByteArrayAsync().Result;
                    }

                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation("Try indexing file {DocName};{DocId};Length:{BytesLength}", doc.Name, doc.Id, bytes?.Length);
                    if (bytes != null)
                    {
                        // The download is read as UTF-8, and every whitespace run, including CSV
                        // line breaks, becomes one space: "a,b\r\nc,d" becomes "a,b c,d".
                        var text = System.Text.Encoding.UTF8.GetString(bytes);
                        text = Regex.Replace(text, @"\s+", " ");

                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("{DocName} indexing text {GetSubstring}", doc.Name, text.GetSubstring(60));

                        _documentSearchService.Indexing(doc, text);
                    }
                }

                // Reached only when conversion and indexing finish without an exception. If
                // anything above throws, the link stays stored until it expires.
                _linkItemRepository.Delete(link.Id);
            }

            _cache[key] = key;

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End indexing file {DocName};{DocId}", doc.Name, doc.Id);
        }
        catch (System.Exception e)
        {
            // Logs with the document id and rethrows; Handle then logs the same exception a second
            // time.
            _logger.LogError(e, "Error indexing:{MessageDocumentId};{EMessage}", message.DocumentId, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Opens the stream read-only as a presentation, indexes the text of all slides and logs an
    /// excerpt taken with GetSubstring(60).
    /// </summary>
    private void IndexingPpt(FileResult file, DocumentInfo doc)
    {
        using (var presentationDocument = PresentationDocument.Open(file.Stream, false))
        {

            string allTextInPresentation = GetAllTextInSlideFromPresentation(presentationDocument);
            _documentSearchService.Indexing(doc, allTextInPresentation);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End indexing file {DocName};{DocId},{GetSubstring}", doc.Name, doc.Id, allTextInPresentation.GetSubstring(60));
        }
    }
    /// <summary>
    /// Walks slides in slide-id-list order and resolves each relationship id to its slide part.
    /// Each slide's text is appended with a trailing space. Slides without a relationship id or
    /// with only whitespace are left out, and a missing presentation part yields an empty string.
    /// </summary>
    private static string GetAllTextInSlideFromPresentation(PresentationDocument presentationDocument)
    {
        var textBuilder = new StringBuilder(524288);
        var presentation = presentationDocument.PresentationPart;

        if (presentation == null || presentation.Presentation == null)
            return textBuilder.ToString();

        var presentationPart = presentation.Presentation;
        if (presentationPart.SlideIdList != null)
        {
            var slideIds = presentationPart.SlideIdList.ChildElements;

            for (int i = 0; i < slideIds.Count; i++)
            {
                string? relId = ((SlideId)slideIds[i]).RelationshipId;
                
                if (relId == null) 
                    continue;

                var slide = (SlidePart)presentation.GetPartById(relId);
                var slideText = GetAllTextInSlideFromPart(slide);
                
                if(!string.IsNullOrWhiteSpace(slideText))
                    textBuilder.Append(slideText + " ");
            }
        }

        return textBuilder.ToString();
    }

    /// <summary>
    /// Joins the text runs inside each paragraph with no separator and ends each non-empty
    /// paragraph with a space, so runs "Hel" and "lo" in one paragraph give "Hello ".
    /// </summary>
    private static string GetAllTextInSlideFromPart(SlidePart slidePart)
    {
        if (slidePart == null)
            throw new ArgumentNullException(nameof(slidePart));

        var slideText = new StringBuilder();
        if (slidePart.Slide != null)
        {
            var paragraphs = slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>();

            foreach (var paragraph in paragraphs)
            {
                var paragraphTextBuilder = new StringBuilder();
                var texts = paragraph.Descendants<Text>();

                foreach (var text in texts)
                {
                    paragraphTextBuilder.Append(text.Text);
                }

                if (paragraphTextBuilder.Length > 0)
                    slideText.Append(paragraphTextBuilder.ToString() + " ");
            }
        }

        return slideText.ToString();
    }

    /// <summary>
    /// Reads only the first worksheet part enumerated (First throws when there is none). Every
    /// non-blank cell value is appended in row order, followed by a space, and the result is
    /// indexed.
    /// </summary>
    private void IndexingXls(FileResult file, DocumentInfo doc)
    {
        using (var mySpreadsheet = SpreadsheetDocument.Open(file?.Stream, false))
        {
            var workbookPart = mySpreadsheet.WorkbookPart;

            if (workbookPart == null)
                workbookPart = mySpreadsheet.AddWorkbookPart();

            var worksheetPart = workbookPart.WorksheetParts.First();

            var textBuilder = new StringBuilder();
            foreach (var sheetData in worksheetPart.Worksheet.Elements<SheetData>())
            {
                foreach (var row in sheetData.Elements<Row>())
                {
                    foreach (var c in row.Elements())
                    {
                        var cell = c as Cell;
                        string value = string.Empty;
                        // Among typed cells, only shared strings yield text, by reading the cell
                        // content as an index into the shared string table. Other typed cells,
                        // such as booleans or inline strings, leave value empty and are skipped.
                        if (cell?.DataType != null)
                        {
                            if (cell?.DataType == CellValues.SharedString)
                            {
                                var id = -1;

                                // A cell whose content is not an integer index is skipped.
                                if (!int.TryParse(cell.InnerText, out id))
                                    continue;

                                var item = GetSharedStringItemById(workbookPart, id);

                                // Prefers the item's single Text element, then its InnerText,
                                // which also gathers rich-text runs, then its raw inner XML.
                                if (item?.Text != null)
                                    value = item.Text.Text;
                                else if (item != null && item.InnerText != null)
                                    value = item.InnerText;
                                else if (item != null && item.InnerXml != null)
                                    value = item.InnerXml;
                            }
                        }
                        else
                        {
                            // Untyped cells store their raw value, such as a number, in CellValue,
                            // and that text is used as is.
                            value = cell?.CellValue?.Text;
                        }

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            textBuilder.Append(value + " ");
                        }
                    }
                }
            }

            var text = textBuilder.ToString();
            _documentSearchService.Indexing(doc, text);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("End indexing file {DocName};{DocId},{GetSubstring}", doc.Name, doc.Id, text.GetSubstring(60));
        }
    }

    /// <summary>
    /// Returns the shared string at zero-based position id. ElementAt throws
    /// ArgumentOutOfRangeException when id is negative or past the last item, and the workbook must
    /// carry a shared string table part.
    /// </summary>
    public static SharedStringItem GetSharedStringItemById(WorkbookPart workbookPart, int id)
    {
        ArgumentNullException.ThrowIfNull(workbookPart);
       
        return workbookPart.SharedStringTablePart.SharedStringTable
          .Elements<SharedStringItem>().ElementAt(id);
    }

    /// <summary>
    /// Exact, case-sensitive match against twelve extensions including the leading dot, so ".DOCX"
    /// returns false.
    /// </summary>
    private static bool CanIndexing(string extension)
    {
        var b = false;
        switch (extension)
        {
            case ".docx":
            case ".xlsx":
            case ".pptx":
            case ".doc":
            case ".rtf":
            case ".odt":
            case ".ods":
            case ".odp":
            case ".csv":
            case ".xls":
            case ".ppt":
            case ".txt":
                b = true;
                break;
        }

        return b;
    }
}
