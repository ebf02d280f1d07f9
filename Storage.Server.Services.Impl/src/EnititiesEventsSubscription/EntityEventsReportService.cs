/*
 * Builds a subscription event report as an in-memory xlsx workbook and saves it as a document in
 * the owner's "My documents" folder. CreateReport drives the flow: it finds the folder, turns the
 * accessible events into rows (BuildRows), derives the file name from the period, finds a free
 * name in that folder, renders the workbook and saves it first as a file and then as a document.
 * It returns the document id, name and URL. Localized strings come from the message settings
 * service in the owner's culture. Any failure after the null check is logged and turned into a
 * null result.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>Формирует отчёт по подписке как Excel-файл (xlsx) и сохраняет его документом в папке пользователя.</summary>
public sealed class EntityEventsReportService : IEntityEventsReportService
{
    /// <summary>Тип вложения отчёта: Excel-документ в формате Open XML.</summary>
    private const string XlsxMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>Формат дат в отчёте.</summary>
    private const string DateTimeFormat = "dd.MM.yyyy HH:mm:ss";

    /// <summary>Сколько вариантов имени (с суффиксом «(N)») перебрать, прежде чем сдаться.</summary>
    private const int MaxFileNameSuffix = 1000;

    /// <summary>Строка отчёта: тип сущности, её название, событие, время события и ссылка.</summary>
    private sealed class ReportRow
    {
        public Storage.Server.Contracts.EntityTypes EntityType { get; set; }
        public string EntityName { get; set; }
        public string EventLabel { get; set; }
        public DateTime EventAt { get; set; }
        public string Url { get; set; }
    }

    private readonly IDocumentService _documentService;
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly Storage.Server.Common.IMessageSettingsService _messageSettingsService;
    private readonly ILogger _logger;

    public EntityEventsReportService(
        IDocumentService documentService,
        IDirectoryService directoryService,
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        Storage.Server.Common.IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory)
    {
        _documentService = documentService;
        _directoryService = directoryService;
        _documentRepository = documentRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _messageSettingsService = messageSettingsService;
        // The logger category is taken from the runtime type, so log entries are grouped under
        // this service's class name.
        _logger = loggerFactory.CreateLogger(GetType());
    }

    /// <inheritdoc />
    public EntityEventsReport CreateReport(User owner, EntitiesEventsSubsctiptionNotificationPeriods period, DateTime from, DateTime to, SubscriptionEventsAccess access)
    {
        // This check sits outside the try block, so a null owner reaches the caller as an
        // ArgumentNullException instead of a null report.
        ArgumentNullException.ThrowIfNull(owner);

        try
        {
            // The report can only be stored in this folder. If it is missing, the method logs the
            // error and returns null without throwing.
            var inbox = _directoryService.GetFolderByType(owner, DirectoryType.MyDocument);
            if (inbox == null)
            {
                _logger.LogError("Не удалось создать отчёт по подписке: у пользователя {UserId} не найдена папка «Мои документы».", owner.Id);
                return null;
            }

            var culture = owner.Culture;
            var rows = BuildRows(access, culture);
            // DateTime.MinValue means "no lower bound", so the earliest event time is used for the
            // file name instead. If the event list is empty, Min throws and the catch below
            // returns null.
            var reportFrom = from == DateTime.MinValue ? access.Events.Min(e => e.CreatedAt) : from;
            // The localized template receives the period name as argument 0 and the date label
            // from GetPeriodLabel as argument 1. Both are formatted with the invariant culture.
            var baseName = string.Format(CultureInfo.InvariantCulture, Text(culture, "Subscription.Report.FileName"),
                SubscriptionTexts.PeriodName(_messageSettingsService, culture, period), GetPeriodLabel(period, reportFrom, to));
            // The name is checked against the folder before the workbook is built, so a naming
            // failure costs no rendering work.
            var fileName = GetUniqueFileName(inbox.Id, baseName);

            // The stream is disposed when CreateReport exits, so SaveFile has to read it within
            // this scope. Size relies on BuildWorkbook having finished writing and rewound the
            // stream.
            using var content = BuildWorkbook(rows, culture);
            var file = new FileResult
            {
                File = new FileDataModel
                {
                    Name = fileName,
                    MimeType = XlsxMimeType,
                    Size = content.Length,
                    OwnerId = owner.Id,
                    Description = Text(culture, "Subscription.Report.Description"),
                    AccessModifier = FileAccessModifier.Private
                },
                Stream = content
            };

            // The file is stored first and then wrapped in a document in the same folder.
            // SaveDocument needs the saved file, so this order cannot be reversed.
            // FileUploadChecks.None is passed for this generated content.
            var entityFile = _documentService.SaveFile(file, FileAccessModifier.Private, owner, null, inbox.Id, FileUploadChecks.None, null);
            var document = _documentService.SaveDocument(entityFile, inbox.Id, owner, null, null, null, null);

            // The returned URL is built from the new document's id, not from the file.
            return new EntityEventsReport
            {
                DocumentId = document.Id,
                Name = document.Name,
                Url = Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(_messageSettingsService, document.Id)
            };
        }
        catch (Exception e)
        {
            //  Сбой создания отчёта не должен прерывать вызывающий код
            _logger.LogError(e, "Не удалось создать отчёт по подписке для пользователя {UserId}.", owner?.Id);
            // This catch covers every step, including the InvalidOperationException from
            // GetUniqueFileName when no free name is found.
            return null;
        }
    }

    /// <summary>
    ///     Строки отчёта: по одной записи на сущность в каждом действии, с текстами в локали пользователя.
    ///     Названия недоступных сущностей не раскрываются.
    /// </summary>
    private List<ReportRow> BuildRows(SubscriptionEventsAccess access, string culture)
    {
        //  Одна сущность в одном действии может встретиться несколько раз — такие события схлопываются в одно,
        //  берётся событие с наименьшим приоритетом
        var events = access.Events
            .GroupBy(e => (e.ActionId, e.EntityId, e.EntityType))
            .Select(group => group.OrderBy(e => GetPriority(e.EventType)).First())
            .ToList();
        // Pairs are de-duplicated before the access check, so IsReadable runs once per entity
        // rather than once per event. Unreadable entities are left out of the name lookup, so
        // their names are never loaded.
        var entities = events
            .Select(e => (e.EntityId, e.EntityType))
            .Distinct()
            .ToList()
            .Where(key => access.IsReadable(key.EntityId, key.EntityType))
            .ToList();
        // The lookup holds names only for readable entities. A missing key below falls back to the
        // deleted-entity text, which also hides the names of unreadable entities.
        var names = SubscriptionEntityNames.Resolve(_documentRepository, _documentDirectoryRepository, entities);

        // Rows are ordered by event time. Id breaks ties between events with equal timestamps, so
        // their order stays stable between runs.
        return events
            .OrderBy(e => e.CreatedAt)
            .ThenBy(e => e.Id)
            .Select(e =>
            {
                var key = (e.EntityId, e.EntityType);
                return new ReportRow
                {
                    EntityType = e.EntityType,
                    EntityName = names.GetValueOrDefault(key) ??
                        SubscriptionTexts.DeletedEntityName(_messageSettingsService, culture, e.EntityType),
                    EventLabel = Text(culture, GetEventLabelKey(e.EventType)),
                    EventAt = e.CreatedAt,
                    Url = GetEntityUrl(e.EntityId, e.EntityType, access.IsReadable(e.EntityId, e.EntityType))
                };
            })
            .ToList();
    }

    /// <summary>Ссылка на сущность в отчёте: у папок — листинг, у прочих сущностей — страница документа; у недоступных ссылки нет.</summary>
    private string GetEntityUrl(long entityId, EntityTypes entityType, bool isReadable)
    {
        // Unreadable entities get an empty URL cell instead of a link.
        if (!isReadable)
        {
            return string.Empty;
        }

        // Only folders get a folder listing link. Every other entity type gets a document page
        // link.
        return entityType != EntityTypes.Folder
            ? Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(_messageSettingsService, entityId)
            : Storage.Server.Services.UserActions.UserActionsHelper.GetFolderUrl(_messageSettingsService, entityId);
    }

    /// <summary>Подбирает свободное имя отчёта в папке: если имя занято, берёт суффикс «(N)», как браузер при скачивании.</summary>
    private string GetUniqueFileName(long directoryId, string baseName)
    {
        // The first candidate is the bare name. After that the loop tries "(2)", "(3)", and so on.
        // For example, if "X.xlsx" and "X(2).xlsx" are taken, the loop returns "X(3).xlsx".
        var name = baseName + ".xlsx";
        var suffix = 2;

        while (_documentRepository.IsExistsInDirectory(directoryId, name))
        {
            // This check runs only after a candidate is found occupied. With the base name and
            // every suffix 2 through 1000 taken, suffix reaches 1001 and the loop throws after
            // 1000 attempts.
            if (suffix > MaxFileNameSuffix)
            {
                throw new InvalidOperationException($"Не удалось подобрать свободное имя для отчёта «{baseName}».");
            }

            name = baseName + "(" + suffix + ").xlsx";
            suffix++;
        }

        return name;
    }

    /// <summary>Создаёт книгу с листом событий: строка заголовков, затем строка на сущность и действие с колонками типа, названия, события, времени и ссылки.</summary>
    private MemoryStream BuildWorkbook(List<ReportRow> rows, string culture)
    {
        // The stream is deliberately not disposed here. Ownership passes to the caller, who
        // disposes it after saving.
        var stream = new MemoryStream();
        // Disposing the package at the end of this block, with autoSave enabled, flushes all parts
        // into the stream. The stream is only complete after the block closes.
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook, autoSave: true))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            worksheetPart.Worksheet = new Worksheet(sheetData);

            // The Sheet entry links to the worksheet part through its relationship id. Without
            // this entry the worksheet part would not be listed in the workbook.
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = Text(culture, "Subscription.Report.SheetName")
            });

            // Headers come from one localized string separated by '|'. The resource therefore
            // controls the header column count, and it should match the five data columns written
            // below.
            sheetData.Append(CreateRow(Text(culture, "Subscription.Report.Headers").Split('|')));

            foreach (var row in rows)
            {
                // Each row writes the entity type label, name, event label, time and URL in that
                // order. Times use a fixed pattern with the invariant culture, regardless of the
                // owner's locale.
                sheetData.Append(CreateRow(
                    SubscriptionTexts.EntityLabel(_messageSettingsService, culture, row.EntityType), row.EntityName,
                    row.EventLabel, row.EventAt.ToString(DateTimeFormat, CultureInfo.InvariantCulture), row.Url));
            }

            workbookPart.Workbook.Save();
        }

        stream.Position = 0;
        return stream;
    }

    /// <summary>Строит строку листа: каждая ячейка записывается строкой.</summary>
    private static Row CreateRow(params string[] values)
    {
        // Every cell is typed as a string, so dates and URLs stay as text and are not converted by
        // the spreadsheet. A null value becomes an empty cell, so the columns do not shift.
        var row = new Row();
        foreach (var value in values)
        {
            row.Append(new Cell
            {
                DataType = CellValues.String,
                CellValue = new CellValue(value ?? string.Empty)
            });
        }

        return row;
    }

    /// <summary>
    /// All localized lookups go through this helper. The same message settings service and key
    /// namespace serve both the rows and the file name.
    /// </summary>
    private string Text(string culture, string key) => SubscriptionTexts.Get(_messageSettingsService, culture, key);

    /// <summary>Название периода в имени файла: за неделю — дата конца периода, за прочие периоды — диапазон дат.</summary>
    private static string GetPeriodLabel(EntitiesEventsSubsctiptionNotificationPeriods period, DateTime from, DateTime to)
    {
        // For Weekly, only the end date goes into the label, as one dd.MM.yyyy date. Every other
        // period gets "from-to", two dates joined by a hyphen.
        return period switch
        {
            EntitiesEventsSubsctiptionNotificationPeriods.Weekly => to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            _ => from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + "-" + to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>Приоритет события, когда сущность передана в одном действии несколько раз: в отчёт попадает событие с меньшим значением.</summary>
    private static int GetPriority(int eventType) => eventType switch
    {
        SubscriptionEntityEventTypes.RecordCreation => 0,
        SubscriptionEntityEventTypes.AttachedFileRename => 0,
        SubscriptionEntityEventTypes.Moving => 0,
        SubscriptionEntityEventTypes.DeletionToRecycleBin => 0,
        SubscriptionEntityEventTypes.FileNameChange => 0,
        SubscriptionEntityEventTypes.AttachedFileTransmission => 0,
        SubscriptionEntityEventTypes.AttachedFileDeletion => 0,
        _ => 1
    };

    /// <summary>Ключ текста типа события в протоколе и отчёте.</summary>
    private static string GetEventLabelKey(int eventType) => eventType switch
    {
        SubscriptionEntityEventTypes.RecordCreation or SubscriptionEntityEventTypes.HeaderLabelEditing => "Subscription.Event.Edited",
        SubscriptionEntityEventTypes.AttachedFileSubstitution or SubscriptionEntityEventTypes.AttachedFileRename => "Subscription.Event.Renamed",
        SubscriptionEntityEventTypes.FileNameChange or SubscriptionEntityEventTypes.DocumentFolderRename => "Subscription.Event.Renamed",
        SubscriptionEntityEventTypes.Moving or SubscriptionEntityEventTypes.AttachedFileTransmission => "Subscription.Event.Moved",
        SubscriptionEntityEventTypes.Restore => "Subscription.Event.MovedIn",
        SubscriptionEntityEventTypes.MovingOut => "Subscription.Event.MovedOut",
        SubscriptionEntityEventTypes.DeletionToRecycleBin or SubscriptionEntityEventTypes.AttachedFileDeletion or SubscriptionEntityEventTypes.Deletion => "Subscription.Event.Deleted",
        SubscriptionEntityEventTypes.FileCreation => "Subscription.Event.FileCreated",
        SubscriptionEntityEventTypes.CatalogAddition => "Subscription.Event.FolderCreated",
        _ => "Subscription.Event.Default"
    };
}
