/*
 * Builds a Word document from one project task's fields and, on request, turns it into a PDF
 * through a conversion service. ExportToWord looks up the task by id or key for the requesting
 * user and maps a full or short list of fields into header and value rows with the export field
 * helper. Each row is written as a bold header, then indented content (HTML converted to Word, or
 * plain text), then an empty spacer paragraph. ExportPdf first builds the .docx and stores it as a
 * temporary file with a short-lived link. It passes that link to the converter, then deletes the
 * link and the file before putting the PDF bytes into the same ExportResult.
 */
using System.Net;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlToOpenXml;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectExportService : IProjectExportService
{
    private readonly IProjectTaskRepository _projectTaskRepository;
    private readonly IFileService _fileService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IUserService _userService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IProjectTaskExportFieldHelper _projectTaskExportFieldHelper;
    /// <summary>
    /// Used only by ExportPdf, to create the temporary link that the converter reads and to delete
    /// it afterwards.
    /// </summary>
    private readonly Storage.Server.Dal.Files.ILinkItemRepository _linkItemRepository;
    private readonly IConvertFileService _convertFileService;

    public ProjectExportService(IProjectTaskRepository projectTaskRepository, IFileService fileService, IUserSettingsService userSettingsService, IUserService userService, IProjectTaskExportFieldHelper projectTaskExportFieldHelper, IMessageSettingsService messageSettingsService, Storage.Server.Dal.Files.ILinkItemRepository linkItemRepository, IConvertFileService convertFileService) {
        _projectTaskRepository = projectTaskRepository;
        _fileService = fileService;
        _userSettingsService = userSettingsService;
        _userService = userService;
        _projectTaskExportFieldHelper = projectTaskExportFieldHelper;
        _messageSettingsService = messageSettingsService;
        _linkItemRepository = linkItemRepository;
        _convertFileService = convertFileService;
    }
    
    /// <summary>
    /// Steps must run in this order: the file must be saved before a link can point at it, and the
    /// link must exist while Convert runs, since the converter gets the link item rather than the
    /// stream.
    /// </summary>
    public ExportResult ExportPdf(ExportProjectTaskToPdfMessage message) {
        var word = ExportToWord(message);
        var rawName = word.Name;
        // The MIME type is taken from the .docx name and is set on the stored file.
        var mimeType = FileMimeType.GetMimeType(rawName);
        // Used both as the converter's target type and as the extension of the resulting name.
        var outputType = "pdf";
        var user = message.Request.User;

        // ExportToWord leaves the stream at position 0, so Length is the full document size.
        var fileEntity = new FileEntity
        {
            AccessModifier = FileAccessModifyType.Other,
            MimeType = mimeType,
            Name = rawName,
            Size = word.Stream.Length,
            OwnerId = user.Id
        };

        // Сохраняем файл
        var item = _fileService.Save(new SaveFileServiceRequest
        {
            SkipSaveLocalStorage = true,
            Item = fileEntity,
            Stream = word.Stream
        });

        // Сохраняем уникальную ссылку который указывает на сохраненный файл
        var linkItem = _linkItemRepository.Save(new LinkItem
        {
            AccessType = 0,
            EntityId = item.Id,
            EntityType = EntityTypes.File,
            LifeTime = 0,
            UserId = user.Id,
            Version = item.Id,
            Uid = Guid.NewGuid().ToString(),
            ExpirationDate = DateTime.UtcNow.AddHours(4)
        });

        // Конвертем, получаем байтовый массив
        var resultByteArray = _convertFileService.Convert(linkItem, word.FileType, outputType, word.ProjectTask.Title);

        // Both temporary records are removed right after conversion, whatever the result; the
        // second argument of Delete is passed as it stands.
        _linkItemRepository.Delete(linkItem.Id);
        _fileService.Delete(new List<long>
        {
            item.Id
        }, true);

        // A null result from the converter keeps the Word stream, name and MIME type.
        if (resultByteArray != null)
        {
            // On success only the stream, name, OutputType and MimeType change; FileType stays
            // "docx". For example, key "ABC-12" gives the name "ABC-12.pdf".
            word.Stream = new MemoryStream(resultByteArray);
            word.Name = $"{word.ProjectTask.Key}.{outputType}";
            word.OutputType = outputType;
            word.MimeType = FileMimeType.GetMimeType(word.Name);
        }

        return word;
    }

    /// <summary>
    /// Throws ArgumentNullException only for a null message; message.Request and its User are
    /// dereferenced without a check.
    /// </summary>
    public ExportResult ExportToWord(ExportProjectTaskToPdfMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var result = new ExportResult();
        
        // Name selects the value that MapField returns, and ViewName becomes the bold header in
        // the document; rows appear in this list's order.
        var fields = new List<ProjectTaskFieldName>
        {
            new()
            {
                Name = "Id",
                ViewName = "№"
            },
            new()
            {
                Name = "Key",
                ViewName = "Ключ"
            },
            new()
            {
                Name = "Url",
                ViewName = "Ссылка"
            },
            new()
            {
                Name = "Title",
                ViewName = "Заголовок"
            },
            new()
            {
                Name = "Description",
                ViewName = "Описание"
            },
            new()
            {
                Name = "Status",
                ViewName = "Статус"
            },
            new()
            {
                Name = "Performer",
                ViewName = "Исполнитель"
            },
            new()
            {
                Name = "Author",
                ViewName = "Автор"
            },
            new()
            {
                Name = "Type",
                ViewName = "Тип"
            },
            new()
            {
                Name = "DueDate",
                ViewName = "Срок выполнения"
            },
            new()
            {
                Name = "Priority",
                ViewName = "Приоритет"
            },
            new()
            {
                Name = "Sprint",
                ViewName = "Спринт"
            },
            new()
            {
                Name = "StartDate",
                ViewName = "Дата начала"
            }
        };

        if (message.Request.IsShort)
        {
            // The short form replaces the whole list, so only Key, Title and Description are
            // exported, in that order.
            fields = new List<ProjectTaskFieldName>
            {
                new()
                {
                    Name = "Key",
                    ViewName = "Ключ"
                },
                new()
                {
                    Name = "Title",
                    ViewName = "Заголовок"
                },
                new()
                {
                    Name = "Description",
                    ViewName = "Описание"
                }
            };
        }

        // The projects URL setting is read once and passed to every field mapping.
        var url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
        var currentUser = _userService.Get(message.Request.User.Id);
        // The timezone comes from the user's settings and the culture from the user record; both
        // go to every MapField call.
        var timezone = _userSettingsService.GetTimeZone(currentUser);

        // A task not found (or not reachable by the user) is reported as not found.
        var projectTask = GetProjectTask(message.Request);
        if (projectTask == null)
            throw new ApiException(ApiStatusCode.NotFound, "Task not found");
        result.ProjectTask = projectTask;
        var docxFileType = "docx";

        var item = projectTask.MapProjectTaskModel();
        // Select is lazy, so MapField runs only when ExportProjectTaskToWord enumerates the rows
        // inside BodyFilling.
        var rows = fields.Select(field => new RowHeadeValueContainer
        {
            Header = field.ViewName,
            Value = _projectTaskExportFieldHelper.MapField(new MapFieldRequest
            {
                Field = field,
                Item = item,
                Url = url,
                TimeZone = timezone,
                Culture = currentUser.Culture,
                IsReturnOriginal = true
            })
        });

        // The task lookup and its NotFound check have already run here, so the document is never
        // built for a missing task.
        result.Stream = ExportProjectTaskToWord(rows, message);
        result.FileType = docxFileType;
        // The name is built from the task key, e.g. "ABC-12.docx", and the MIME type is derived
        // from that name.
        result.Name = $"{projectTask.Key}.{docxFileType}";
        var mimeType = FileMimeType.GetMimeType(result.Name);
        result.MimeType = mimeType;
        // ExportProjectTaskToWord already rewinds the stream; this makes sure callers such as
        // ExportPdf read from the start.
        result.Stream.Position = 0;

        return result;

    }

    /// <summary>
    /// If both id and key are given, the key lookup runs last and its result replaces the id
    /// result, even when it is null. With neither, the method returns null and the caller reports
    /// NotFound.
    /// </summary>
    private ProjectTask GetProjectTask(ExportProjectTaskRequest request) {
        var id = request.Id;
        var user = request.User;
        var key = request.Key;
        ProjectTask projectTask = null;

        if (id.HasValue)
        {
            projectTask = _projectTaskRepository.GetById(id.Value, user);
        }

        if (!string.IsNullOrEmpty(key))
        {
            projectTask = _projectTaskRepository.GetByKey(key, user);
        }

        return projectTask;
    }

    /// <summary>
    /// Конвертация данных с задачи в Word
    /// </summary>
    /// <param name="rows"></param>
    /// <param name="message"></param>
    private static Stream ExportProjectTaskToWord(IEnumerable<RowHeadeValueContainer> rows, ExportProjectTaskToPdfMessage message)
    {
        // The package is written into this stream when the using block disposes the document
        // (autosave is true). The stream is then rewound and handed to the caller.
        var stream = new MemoryStream();

        using (var wordDocument =
               WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true))
        {
            var mainPart = wordDocument.AddMainDocumentPart();

            BodyFilling(mainPart, rows, message);
        }

        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Заполнение документа
    /// </summary>
    /// <param name="mainPart"></param>
    /// <param name="rows"></param>
    /// <param name="message"></param>
    private static void BodyFilling(MainDocumentPart mainPart, IEnumerable<RowHeadeValueContainer> rows, ExportProjectTaskToPdfMessage message)
    {
        // A new Document and Body are created, and each row is written in enumeration order, one
        // call per row.
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        foreach (var field in rows)
        {
            AddFieldToDocument(body, field, mainPart, message);
        }
    }

    /// <summary>
    /// Добавление поля в документ с поддержкой HTML
    /// </summary>
    /// <param name="body"></param>
    /// <param name="field">Поле, которое нужно добавить</param>
    /// <param name="mainPart"></param>
    /// <param name="message"></param>
    private static void AddFieldToDocument(Body body, RowHeadeValueContainer field, MainDocumentPart mainPart, ExportProjectTaskToPdfMessage message)
    {
        // Добавляем заголовок поля (жирным шрифтом)
        var headerParagraph = new Paragraph();
        // Bold is set through RunProperties, which is added to the run before its text.
        var headerRun = new Run();
        var headerRunProperties = new RunProperties(new Bold());
        
        headerRun.AppendChild(headerRunProperties);
        headerRun.AppendChild(new Text(field.Header));
        headerParagraph.AppendChild(headerRun);
        body.AppendChild(headerParagraph);

        // Если поле содержит HTML-контент, конвертируем его в формат Word
        if (field.IsHtml && !string.IsNullOrEmpty(field.Value))
        {
            // HTML conversion is used only when the row is flagged as HTML and has a value. An
            // empty or null value goes to AddPlainTextContent, which adds nothing, so the field
            // still gets its header and spacer.
            AddHtmlContent(body, field.Value, mainPart, message);
        }
        else
        {
            // Для обычного текста добавляем как есть
            AddPlainTextContent(body, field.Value);
        }

        // Добавляем пустой абзац для отступа между полями
        body.AppendChild(new Paragraph());
    }

    /// <summary>
    /// Добавление HTML-контента (с форматированием, картинками и списками)
    /// </summary>
    /// <param name="body"></param>
    /// <param name="htmlContent">Исходный код (html)</param>
    /// <param name="mainPart"></param>
    /// <param name="message"></param>
    private static void AddHtmlContent(Body body, string htmlContent, MainDocumentPart mainPart, ExportProjectTaskToPdfMessage message)
    {
        // On any exception the raw markup is added as plain text with only its entities decoded,
        // e.g. "a &amp; b" becomes "a & b" while tags stay. Elements appended before the failure
        // remain in the body.
        try
        {
            // Создаем конвертер HTML в OpenXML
            var converter = new HtmlConverter(mainPart, new CustomWebRequest(message.Attachments))
            {
                ImageProcessing = default,
            };
            
            // Парсим HTML и получаем элементы Word
            var htmlElements = converter.Parse(htmlContent);
            
            // Добавляем все элементы в тело документа
            foreach (var element in htmlElements)
            {
                // Отступ 1 см
                var paragraphProperties = new ParagraphProperties(new Indentation
                {
                    Left = "720"
                });
                // Paragraph properties are placed at index 0 because they must be the first child
                // of a paragraph. Left is in twentieths of a point, so 720 equals half an inch
                // (about 1.27 cm).
                element.InsertAt(paragraphProperties,0);
                
                body.AppendChild(element);
            }
        }
        catch (Exception)
        {
            // Если не удалось сконвертировать HTML, добавляем как простой текст
            AddPlainTextContent(body, WebUtility.HtmlDecode(htmlContent));
        }
    }

    /// <summary>
    /// Добавление обычного текстового контента
    /// </summary>
    /// <param name="body"></param>
    /// <param name="text"></param>
    private static void AddPlainTextContent(Body body, string text)
    {
        // Null or empty text adds no paragraph at all.
        if (string.IsNullOrEmpty(text)) return;

        // Вместо простого текста также делаем отступ 1 см
        var paragraphProperties = new ParagraphProperties(new Indentation
        {
            Left = "720"
        });

        var paragraph = new Paragraph();
        // The properties are appended before the run so they are the paragraph's first child,
        // giving the same 720 indent as the HTML path.
        paragraph.AppendChild(paragraphProperties);
        var run = new Run();

        run.AppendChild(new Text(text));
        
        paragraph.AppendChild(run);
        body.AppendChild(paragraph);
    }

}
