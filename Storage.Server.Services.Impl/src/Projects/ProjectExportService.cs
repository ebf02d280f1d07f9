/*
 * Builds a Word card for one project task and can turn that card into PDF. ExportToWord resolves
 * the task, maps a fixed list of fields through the field helper, and adds attribute rows,
 * resolving collection values against flexible tables. It then renders everything as a two-column
 * Open XML table, with HTML values converted into Word elements. ExportPdf runs the Word export
 * first. It stores the result as a temporary file, exposes it through a single-call read link for
 * the conversion service, and then deletes both the link and the file. Column labels come from
 * built-in Russian defaults, overridden by localized headers that are stored as JSON in message
 * settings.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Storage.Server.Services.Files;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using HtmlToOpenXml;
using HtmlToOpenXml.IO;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Holds no per-call state: every export builds its own field list, rows, document and stream.
    /// </summary>
    public sealed class ProjectExportService : IProjectExportService
    {
        private readonly IProjectTaskRepository _projectTaskRepository;
        private readonly IFileService _fileService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProjectTaskExportFieldHelper _projectTaskExportFieldHelper;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IConvertFileService _convertFileService;
        private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
        private readonly IFlexibleTableRepository _flexibleTableRepository;
        private readonly IFlexibleTableFieldRepository _flexibleTableFieldRepository;
        private readonly IFlexibleTableEntityRepository _flexibleTableEntityRepository;
        /// <summary>
        /// Settings key under which a culture's column labels are stored as a JSON list of
        /// name/view-name pairs.
        /// </summary>
        private const string TaskHeadersLocalizationKey = "Export.Task.Headers";
        private const string CardFont = "Calibri";
        private const string CardAccentColor = "1F4E79";
        private const string CardBorderColor = "BFBFBF";
        private const string CardFieldFill = "F2F2F2";
        /// <summary>
        /// Column widths are in twentieths of a point. 2800 + 6838 = 9638, the table width set in
        /// CreateCardTable.
        /// </summary>
        private const int CardFieldColumnWidth = 2800;
        private const int CardValueColumnWidth = 6838;
        /// <summary>
        /// Maps internal field names to the names used in the localized header JSON, so "Key" is
        /// looked up as "Code" and "Title" as "Name". Any other field is looked up under its own
        /// name.
        /// </summary>
        private static readonly Dictionary<string, string> HeaderAliases =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Key"] = "Code",
                ["Title"] = "Name"
            };
        /// <summary>
        /// Fields whose rows are dropped from the card when their mapped text is blank or "0". All
        /// other fields always get a row, with an em dash shown for a blank value.
        /// </summary>
        private static readonly HashSet<string> OptionalCardFields =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "Tags",
                "Linked",
                "ParentId",
                "Estimated",
                "TimeSpent",
                "TimeLeft",
                "EndDate",
                "Updated"
            };

        /// <summary>
        /// The last four dependencies are optional. Without the attribute repository no attribute
        /// rows are added, and without all three flexible-table repositories collection values stay
        /// as raw ids.
        /// </summary>
        public ProjectExportService(
            IProjectTaskRepository projectTaskRepository,
            IFileService fileService,
            IUserSettingsService userSettingsService,
            IUserService userService,
            IProjectTaskExportFieldHelper projectTaskExportFieldHelper,
            IMessageSettingsService messageSettingsService,
            ILinkItemRepository linkItemRepository,
            IConvertFileService convertFileService,
            IProjectTaskAttributeRepository projectTaskAttributeRepository = null,
            IFlexibleTableRepository flexibleTableRepository = null,
            IFlexibleTableFieldRepository flexibleTableFieldRepository = null,
            IFlexibleTableEntityRepository flexibleTableEntityRepository = null)
        {
            _projectTaskRepository = projectTaskRepository;
            _fileService = fileService;
            _userSettingsService = userSettingsService;
            _userService = userService;
            _projectTaskExportFieldHelper = projectTaskExportFieldHelper;
            _messageSettingsService = messageSettingsService;
            _linkItemRepository = linkItemRepository;
            _convertFileService = convertFileService;
            _projectTaskAttributeRepository = projectTaskAttributeRepository;
            _flexibleTableRepository = flexibleTableRepository;
            _flexibleTableFieldRepository = flexibleTableFieldRepository;
            _flexibleTableEntityRepository = flexibleTableEntityRepository;
        }

        /// <summary>
        /// Returns a PDF result when conversion yields bytes. Otherwise it returns the original
        /// Word result unchanged.
        /// </summary>
        public ExportResult ExportPdf(ExportProjectTaskToPdfMessage message)
        {
            var result = ExportToWord(message);
            var name = result.Name;
            // The MIME type is taken from the ".docx" name before the name is switched to ".pdf".
            // The stored temporary file carries this type, and the returned result gets the PDF type.
            var mimeType = name.GetMimeType();
            var type = "pdf";
            result.Name = result.ProjectTask.Key + "." + type;
            result.OutputType = type;
            result.MimeType = result.Name.GetMimeType();
            var user = message.Request.User;
            // Stores the Word stream as a public file owned by the requesting user, so the
            // conversion service can fetch it through a link.
            var fileEntity = _fileService.Save(new SaveFileServiceRequest
            {
                SkipSaveLocalStorage = true,
                Item = new FileEntity
                {
                    AccessModifier = (int)FileAccessModifier.Public,
                    MimeType = mimeType,
                    Name = name,
                    Size = result.Stream.Length,
                    OwnerId = user.Id
                },
                Stream = result.Stream
            });
            // The link allows one read of the stored file and expires four hours after creation.
            var linkItem = _linkItemRepository.Save(new LinkItem
            {
                AccessType = AccessType.Read,
                EntityId = fileEntity.Id,
                EntityType = EntityTypes.File,
                LifeTime = LinkLifeTimeType.SingleCall,
                UserId = user.Id,
                Version = fileEntity.Id,
                Uid = Guid.NewGuid().ToString(),
                ExpirationDate = DateTime.UtcNow.AddHours(4)
            });

            var convert = _convertFileService.Convert(linkItem, result.FileType, type, result.ProjectTask.Title);
            // The temporary link and file are removed whether or not conversion produced bytes. If
            // Convert throws, this cleanup does not run.
            _linkItemRepository.Delete(linkItem.Id);
            _fileService.Delete(new List<long> { fileEntity.Id }, true);
            // When the conversion returns null, the Word stream is returned with its Word name,
            // output type and MIME type.
            if (convert != null)
            {
                // The converted bytes replace the Word stream, so the caller receives a fresh
                // stream positioned at 0.
                result.Stream = new MemoryStream(convert);
            }
            else
            {
                result.Name = name;
                result.OutputType = result.FileType;
                result.MimeType = mimeType;
            }
            return result;
        }

        /// <summary>
        /// Produces the card as a .docx stream rewound to position 0. The task entity is exposed on
        /// the result for later use by ExportPdf.
        /// </summary>
        public ExportResult ExportToWord(ExportProjectTaskToPdfMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            var exportResult = new ExportResult();
            // Default labels are Russian. LocalizeFieldNames later overrides them, or replaces
            // them with the raw field names for non-Russian cultures that lack a localized label.
            var defaultFields = new List<ProjectTaskFieldName>
            {
                new() { Name = "Id", ViewName = "№" },
                new() { Name = "Key", ViewName = "Ключ" },
                new() { Name = "Url", ViewName = "Ссылка" },
                new() { Name = "Title", ViewName = "Заголовок" },
                new() { Name = "Description", ViewName = "Описание" },
                new() { Name = "Status", ViewName = "Статус" },
                new() { Name = "Performer", ViewName = "Исполнитель" },
                new() { Name = "Author", ViewName = "Автор" },
                new() { Name = "Type", ViewName = "Тип" },
                new() { Name = "DueDate", ViewName = "Срок выполнения" },
                new() { Name = "Priority", ViewName = "Приоритет" },
                new() { Name = "Sprint", ViewName = "Спринт" },
                new() { Name = "StartDate", ViewName = "Дата начала" },
                new() { Name = "EndDate", ViewName = "Дата окончания" },
                new() { Name = "Estimated", ViewName = "Оценка" },
                new() { Name = "TimeSpent", ViewName = "Затрачено" },
                new() { Name = "TimeLeft", ViewName = "Осталось" },
                new() { Name = "ParentId", ViewName = "Родительская задача" },
                new() { Name = "Linked", ViewName = "Связанные задачи" },
                new() { Name = "Tags", ViewName = "Теги" },
                new() { Name = "Updated", ViewName = "Обновлено" }
            };
            // A short export keeps only key, title and description, and also skips attribute rows
            // further down.
            if (message.Request.IsShort)
            {
                defaultFields = new List<ProjectTaskFieldName>
                {
                    new() { Name = "Key", ViewName = "Ключ" },
                    new() { Name = "Title", ViewName = "Заголовок" },
                    new() { Name = "Description", ViewName = "Описание" }
                };
            }
            var projectsUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
            var user = _userService.Get(message.Request.User.Id, false);
            var timeZone = _userSettingsService.GetTimeZone(user);
            // Localization runs before mapping, so each row header uses the localized ViewName.
            LocalizeFieldNames(defaultFields, user?.Culture);
            // GetProjectTask returns null when neither id nor key finds a task, and the next line
            // dereferences the result.
            var projectTask = GetProjectTask(message.Request);
            projectTask.Performers = _projectTaskRepository.GetPerformersByTaskId(projectTask.Id);
            exportResult.ProjectTask = projectTask;
            var type = "docx";
            ProjectTaskExtensions.MapProjectTaskModel(projectTask, null);
            var model = ProjectTaskExtensions.MapProjectTaskModel(projectTask);
            var rows = new List<RowHeadeValueContainer>();

            // Each field is turned into text by the helper, using the projects URL, the user's
            // time zone and culture. Rows keep the order of defaultFields.
            foreach (var field in defaultFields)
            {
                var fieldText = _projectTaskExportFieldHelper.MapField(new MapFieldRequest
                {
                    Field = field,
                    Item = model,
                    Url = projectsUrl,
                    TimeZone = timeZone,
                    Culture = user.Culture,
                    IsReturnOriginal = true
                });
                // Example: an Estimated value mapped to "0" drops the row, while a Status mapped
                // to "0" stays.
                if (OptionalCardFields.Contains(field.Name) && IsEmptyCardValue(fieldText))
                    continue;

                rows.Add(new RowHeadeValueContainer
                {
                    Header = field.ViewName,
                    Value = fieldText
                });
            }

            if (!message.Request.IsShort)
            {
                rows.AddRange(GetAttributeRows(projectTask.Id));
            }

            // The title joins key and title with a space and is trimmed, so a task with an empty
            // title gets just its key. A blank culture renders the table headers in Russian.
            var wordFileStream = ExportProjectTaskToWord(
                rows,
                message,
                title: (model.Key + " " + model.Title).Trim(),
                isRussianCulture: IsRussianCulture(user?.Culture)
            );
            exportResult.Stream = wordFileStream;
            exportResult.FileType = type;
            exportResult.Name = projectTask.Key + "." + type;
            var mimeType = exportResult.Name.GetMimeType();
            exportResult.MimeType = mimeType;
            exportResult.Stream.Position = 0;
            return exportResult;
        }

        /// <summary>
        /// Treats null, whitespace-only and the exact string "0" as empty. Values like "0.0" or
        /// "00" count as filled.
        /// </summary>
        private static bool IsEmptyCardValue(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                || value == "0";
        }

        /// <summary>
        /// Returns one row per attribute that has at least one non-blank value on the task, ordered
        /// by attribute id.
        /// </summary>
        private List<RowHeadeValueContainer> GetAttributeRows(long taskId)
        {
            var result = new List<RowHeadeValueContainer>();
            if (_projectTaskAttributeRepository == null)
                return result;

            // The empty second list is passed along with the single task id.
            var values = _projectTaskAttributeRepository.GetByTaskIds(new List<long> { taskId }, new List<long>());
            foreach (var group in values
                .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                .GroupBy(x => x.AttributeId)
                .OrderBy(x => x.Key))
            {
                // Attributes that cannot be found or have no name are skipped, along with their
                // values.
                var attribute = _projectTaskAttributeRepository.Get(group.Key).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(attribute?.Name))
                    continue;

                // Duplicate values for the same attribute collapse to one, in first-seen order.
                // Example: "a", "b", "a" becomes "a, b".
                var uniqueValues = group
                    .Select(x => x.Value)
                    .Distinct()
                    .ToList();
                // For flexible-field attributes the attribute name is passed to GetCollectionRow
                // as the table id text, and the values as entity id texts.
                result.Add(attribute.Type == ProjectAttributeType.FlexibleField
                    ? GetCollectionRow(attribute.Name, uniqueValues)
                    : new RowHeadeValueContainer
                    {
                        Header = attribute.Name,
                        Value = string.Join(", ", uniqueValues)
                    });
            }

            return result;
        }

        /// <summary>
        /// Starts from a fallback row: the header is the table id text and the value is the ids
        /// joined by ", ". The fallback is returned unchanged when a repository is missing or the
        /// header text is not an integer.
        /// </summary>
        private RowHeadeValueContainer GetCollectionRow(string tableIdText, List<string> entityIdTexts)
        {
            var result = new RowHeadeValueContainer
            {
                Header = tableIdText,
                Value = string.Join(", ", entityIdTexts)
            };
            if (_flexibleTableRepository == null
                || _flexibleTableFieldRepository == null
                || _flexibleTableEntityRepository == null
                || !long.TryParse(tableIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tableId))
            {
                return result;
            }

            // The header becomes the table's name only when the table exists and its name is
            // non-blank. Otherwise the numeric text stays.
            var table = _flexibleTableRepository.Get(new List<long> { tableId }).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(table?.Name))
            {
                result.Header = table.Name;
            }

            // Ids that fail to parse or are not positive are dropped. Example: "12", "x", "-3"
            // leaves only 12. If none remain, the fallback value with all the raw texts is kept.
            var entityIds = entityIdTexts
                .Select(x => long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
                .Where(x => x > 0)
                .ToList();
            if (entityIds.Count == 0)
            {
                return result;
            }

            // Maps field id to display order for this table. ToDictionary throws if the repository
            // returns the same field id twice.
            var fieldOrders = _flexibleTableFieldRepository.GetByTable(tableId)
                .ToDictionary(x => x.Id, x => x.Order);
            // Requests the cells of exactly the listed entities in this table, with the page size
            // equal to the number of ids.
            var cells = _flexibleTableEntityRepository.Get(new FlexibleTableEntityItemRequest
            {
                TableIds = new List<long> { tableId },
                EntityIds = entityIds,
                Size = entityIds.Count
            });
            // One text per entity, in the order of the parsed ids, joined with "; ". Example:
            // entities 5 and 7 give "A, B; 7" when 7 has no usable cells.
            var items = entityIds.Select(entityId => GetCollectionEntityText(entityId, cells, fieldOrders));
            result.Value = string.Join("; ", items);
            return result;
        }

        /// <summary>
        /// Joins an entity's non-blank cell values in field order. Cells whose field is not in the
        /// table's field list are ignored.
        /// </summary>
        private static string GetCollectionEntityText(
            long entityId,
            List<FlexibleFieldValue> cells,
            Dictionary<long, long> fieldOrders)
        {
            // Example: cells with orders 2 → "B" and 1 → "A" give "A, B". Values are formatted
            // with the invariant culture, so numbers use "." as the decimal separator.
            var values = cells
                .Where(x => x.EntityId == entityId && fieldOrders.ContainsKey(x.FieldId))
                .OrderBy(x => fieldOrders[x.FieldId])
                .Select(x => Convert.ToString(x.Value, CultureInfo.InvariantCulture))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            // Falls back to the bare entity id when the entity has no non-blank values.
            return values.Count > 0
                ? string.Join(", ", values)
                : entityId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When both id and key are present the key lookup runs last and its result wins, even if
        /// it is null. With neither present the method returns null.
        /// </summary>
        private ProjectTask GetProjectTask(ExportProjectTaskRequest request)
        {
            var taskId = request.Id;
            var user = request.User;
            var key = request.Key;
            ProjectTask projectTask = null;
            if (taskId.HasValue)
            {
                projectTask = _projectTaskRepository.GetById(taskId.Value, user);
            }

            if (!string.IsNullOrEmpty(key))
            {
                projectTask = _projectTaskRepository.GetByKey(key, user);
            }

            return projectTask;
        }

        /// <summary>
        /// Disposing the WordprocessingDocument at the end of the using block writes the package
        /// into the memory stream. The stream itself stays open and is rewound for reading.
        /// </summary>
        private static MemoryStream ExportProjectTaskToWord(
            IEnumerable<RowHeadeValueContainer> rows,
            ExportProjectTaskToPdfMessage message,
            string title,
            bool isRussianCulture)
        {
            var memoryStream = new MemoryStream();

            using (var wordDocument =
                   WordprocessingDocument.Create(memoryStream, WordprocessingDocumentType.Document, true))
            {
                var mainPart = wordDocument.AddMainDocumentPart();
                BodyFilling(mainPart, rows, message, title, isRussianCulture);
            }

            memoryStream.Position = 0;

            return memoryStream;
        }

        /// <summary>
        /// Body order is: optional title paragraph, the card table, an empty paragraph, and the
        /// section properties, which must come last in the body.
        /// </summary>
        private static void BodyFilling(
            MainDocumentPart mainPart,
            IEnumerable<RowHeadeValueContainer> rows,
            ExportProjectTaskToPdfMessage message,
            string title,
            bool isRussianCulture)
        {
            mainPart.Document = new Document();

            var body = mainPart.Document.AppendChild(new Body());

            if (!string.IsNullOrWhiteSpace(title))
            {
                // Font size "32" is in half-points, giving 16 pt. A spacing of "240" twentieths of
                // a point gives 12 pt after the title.
                body.AppendChild(CreateParagraph(
                    title,
                    bold: true,
                    color: CardAccentColor,
                    fontSize: "32",
                    spacingAfter: "240"));
            }

            var tableProps = CreateCardTable();

            // The header row labels follow the same culture check as the rest of the card, with a
            // blank culture giving Russian.
            tableProps.AppendChild(CreateCardHeaderRow(
                isRussianCulture ? "Поле" : "Field",
                isRussianCulture ? "Значение" : "Value"));

            foreach (var field in rows)
            {
                tableProps.AppendChild(CreateCardRow(field, mainPart, message));
            }

            body.AppendChild(tableProps);

            // Keeps a paragraph between the table and the section properties, so the body does not
            // end directly on the table.
            body.AppendChild(new Paragraph());

            // Page size 11906 × 16838 twentieths of a point is A4 portrait. Margins of 1134 are 2
            // cm each, leaving 11906 − 2 × 1134 = 9638 for text, which equals the table width.
            body.AppendChild(new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 },
                new PageMargin
                {
                    Top = 1134,
                    Right = 1134,
                    Bottom = 1134,
                    Left = 1134,
                    Header = 708,
                    Footer = 708,
                    Gutter = 0
                }));
        }

        /// <summary>
        /// Builds an empty table with fixed layout, thin grey borders on all edges and inner lines,
        /// and a two-column grid. Rows are appended by the caller.
        /// </summary>
        private static Table CreateCardTable()
        {
            var table = new Table();

            // стабильная ширина без упора в центр
            table.AppendChild(new TableProperties(
                new TableWidth { Width = "9638", Type = TableWidthUnitValues.Dxa },
                new TableBorders(
                    CreateBorder<TopBorder>(),
                    CreateBorder<LeftBorder>(),
                    CreateBorder<BottomBorder>(),
                    CreateBorder<RightBorder>(),
                    CreateBorder<InsideHorizontalBorder>(),
                    CreateBorder<InsideVerticalBorder>()),
                new TableLayout { Type = TableLayoutValues.Fixed }));

            // The grid widths must match the widths set on each cell by CreateCell, or Word may
            // redistribute the columns.
            table.AppendChild(new TableGrid(
                new GridColumn { Width = CardFieldColumnWidth.ToString() },
                new GridColumn { Width = CardValueColumnWidth.ToString() }));

            return table;
        }

        /// <summary>
        /// Border size is in eighths of a point, so 4 draws a half-point single line in the card
        /// border color.
        /// </summary>
        private static T CreateBorder<T>() where T : BorderType, new() =>
            new()
            {
                Val = BorderValues.Single,
                Size = 4,
                Space = 0,
                Color = CardBorderColor
            };

        /// <summary>
        /// The TableHeader row property makes Word repeat this row at the top of every page the
        /// table spans.
        /// </summary>
        private static TableRow CreateCardHeaderRow(string fieldHeader, string valueHeader)
        {
            var row = new TableRow();
            row.AppendChild(new TableRowProperties(new TableHeader()));

            // Both header cells use white bold text on the accent fill.
            var fieldCell = CreateCell(CardFieldColumnWidth, CardAccentColor);
            fieldCell.AppendChild(CreateParagraph(
                fieldHeader,
                bold: true,
                color: "FFFFFF",
                fontSize: "22",
                spacingAfter: "60"));
            row.AppendChild(fieldCell);

            var valueCell = CreateCell(CardValueColumnWidth, CardAccentColor);
            valueCell.AppendChild(CreateParagraph(
                valueHeader,
                bold: true,
                color: "FFFFFF",
                fontSize: "22",
                spacingAfter: "60"));
            row.AppendChild(valueCell);

            return row;
        }

        /// <summary>
        /// The label cell is shaded and bold. The value cell is either parsed HTML or plain text,
        /// with an em dash when the text is blank.
        /// </summary>
        private static TableRow CreateCardRow(
            RowHeadeValueContainer field,
            MainDocumentPart mainPart,
            ExportProjectTaskToPdfMessage message)
        {
            var row = new TableRow();

            var fieldCell = CreateCell(CardFieldColumnWidth, CardFieldFill);
            fieldCell.AppendChild(CreateParagraph(
                field.Header,
                bold: true,
                color: null,
                fontSize: "22",
                spacingAfter: "60"));
            row.AppendChild(fieldCell);

            var valueCell = CreateCell(CardValueColumnWidth);
            // HTML is parsed only when the row is flagged as HTML and has content. An empty HTML
            // value falls through to the dash placeholder.
            if (field.IsHtml && !string.IsNullOrEmpty(field.Value))
            {
                AddHtmlContent(
                    valueCell,
                    field.Value,
                    mainPart,
                    message);
            }
            else
            {
                valueCell.AppendChild(CreateParagraph(
                    string.IsNullOrWhiteSpace(field.Value) ? "—" : field.Value,
                    bold: false,
                    color: null,
                    fontSize: "22",
                    spacingAfter: "60"));
            }

            // Open XML requires a table cell to end with a paragraph. HTML conversion can end the
            // cell with another element, such as a nested table, so an empty paragraph is appended
            // in that case.
            if (valueCell.Elements<Paragraph>().LastOrDefault() == null || valueCell.LastChild is not Paragraph)
            {
                valueCell.AppendChild(new Paragraph());
            }

            row.AppendChild(valueCell);

            return row;
        }

        /// <summary>
        /// The width is set in twentieths of a point. Shading is added only when a fill color is
        /// given, so value cells stay unshaded.
        /// </summary>
        private static TableCell CreateCell(int width, string fill = null)
        {
            var tableCellProps = new TableCellProperties(
                new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa });

            if (fill != null)
            {
                tableCellProps.AppendChild(new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = fill
                });
            }

            return new TableCell(tableCellProps);
        }

        /// <summary>
        /// Renders the whole text as a single run. Font size is in half-points ("22" = 11 pt) and
        /// spacing is in twentieths of a point ("60" = 3 pt). Both sides are indented by 100.
        /// </summary>
        private static Paragraph CreateParagraph(
            string text,
            bool bold = false,
            string color = null,
            string fontSize = "22",
            string spacingAfter = "60")
        {
            var paragraphProperties = new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "60",
                    After = spacingAfter
                },
                new Indentation
                {
                    Left = "100",
                    Right = "100"
                });

            var paragraph = new Paragraph(paragraphProperties);

            var runProperties = new RunProperties(
                new RunFonts
                {
                    Ascii = CardFont,
                    HighAnsi = CardFont,
                    ComplexScript = CardFont
                });

            if (bold)
            {
                runProperties.AppendChild(new Bold());
            }

            if (color != null)
            {
                runProperties.AppendChild(new Color { Val = color });
            }

            runProperties.AppendChild(new FontSize { Val = fontSize });

            var run = new Run(runProperties);

            // Поддержка \n как перевода строки
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');

            for (var i = 0; i < lines.Length; i++)
            {
                // Example: "a\nb" becomes Text "a", Break, Text "b" inside one run.
                if (i > 0)
                {
                    run.AppendChild(new Break());
                }

                // Preserve keeps leading, trailing and repeated spaces, which Word would otherwise
                // collapse.
                run.AppendChild(new Text(lines[i])
                {
                    Space = SpaceProcessingModeValues.Preserve
                });
            }

            paragraph.AppendChild(run);

            return paragraph;
        }

        /// <summary>
        /// Converted elements are appended to the cell in parser order. Images are embedded into
        /// the document part, and their sources are fetched through a request object built over the
        /// message's attachments.
        /// </summary>
        private static void AddHtmlContent(
            TableCell cell,
            string htmlContent,
            MainDocumentPart mainPart,
            ExportProjectTaskToPdfMessage message)
        {
            try
            {
                var converter = new HtmlConverter(
                    mainPart,
                    new CustomWebRequest(message.Attachments))
                {
                    ImageProcessing = ImageProcessingMode.Embed
                };

                var elements = converter.Parse(htmlContent);

                foreach (var element in elements)
                {
                    cell.AppendChild(element);
                }
            }
            catch (Exception)
            {
                // If parsing or appending throws, the raw HTML is entity-decoded and shown as
                // plain text. Tags are not stripped, so they appear literally.
                cell.AppendChild(CreateParagraph(System.Net.WebUtility.HtmlDecode(htmlContent)));
            }
        }

        /// <summary>
        /// A null or blank culture counts as Russian. Otherwise the normalized culture must equal
        /// the Russian constant exactly.
        /// </summary>
        private static bool IsRussianCulture(string culture)
        {
            return string.IsNullOrWhiteSpace(culture)
                || string.Equals(culture.NormalizeCulture(), CultureConst.Ru, StringComparison.Ordinal);
        }

        /// <summary>
        /// Mutates the given fields in place. A blank culture leaves the Russian defaults
        /// untouched.
        /// </summary>
        private void LocalizeFieldNames(List<ProjectTaskFieldName> fields, string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                return;

            var headers = GetLocalizedHeaders(culture);
            var isRussianCulture = IsRussianCulture(culture);

            foreach (var field in fields)
            {
                // Lookup uses the alias when one exists. Example: field "Key" is looked up under
                // "Code", and "Status" under "Status".
                var key = HeaderAliases.GetValueOrDefault(field.Name, field.Name);
                if (headers.TryGetValue(key, out var label) && !string.IsNullOrWhiteSpace(label))
                {
                    field.ViewName = label;
                }
                else if (!isRussianCulture)
                {
                    // For non-Russian cultures a missing or blank label falls back to the raw
                    // field name, such as "DueDate", instead of the Russian default.
                    field.ViewName = field.Name;
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary when no headers are stored for the culture. Malformed JSON
        /// makes DeserializeObject throw.
        /// </summary>
        private Dictionary<string, string> GetLocalizedHeaders(string culture)
        {
            var rawHeaders = _messageSettingsService.GetByKey(TaskHeadersLocalizationKey, culture);
            var headers = string.IsNullOrWhiteSpace(rawHeaders)
                ? null
                : JsonConvert.DeserializeObject<List<ProjectTaskFieldName>>(rawHeaders);

            // Entries without a name are dropped. Names are matched case-insensitively, and when a
            // name repeats the first entry's ViewName is used.
            return (headers ?? new List<ProjectTaskFieldName>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().ViewName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
