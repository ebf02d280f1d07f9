/*
 * Turns project tasks into export text. GetFields decides which columns are exported and gives
 * each a localized header, using the request, custom views and message settings. MapField switches
 * on a lower-cased field Name to build the text of one cell for one task, and the Name values that
 * GetFields produces match its cases. SortAndOrderItems puts each task before its subtasks.
 * Private helpers flatten description HTML, localize priorities and resolve user names through a
 * cache kept per instance.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Users;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Storage.Server.Processing.Services.TasksExport.Entities;

namespace Storage.Server.Processing.Services.TasksExport.Helpers.Impl;

/// <summary>
/// Helper for export fields.
/// </summary>
/// <param name="projectTaskRepository">Repository for operations with tasks.</param>
/// <param name="projectSprintRepository">Repository for operations with sprints.</param>
/// <param name="userService">Service for operations with users.</param>
/// <param name="projectRepository">Repository for operations with projects.</param>
/// <param name="messageSettingsService">Serive for messages.</param>
/// <param name="genericViewService">Generic view service.</param>
/// <param name="projectTaskAttributeRepository">Project attribute repository.</param>
/// <param name="customViewService">Custom view service.</param>
/// <param name="projectLabelRepository">Project label repository.</param>
public sealed class ProjectTaskExportFieldHelper(
    IProjectTaskRepository projectTaskRepository,
    IProjectSprintRepository projectSprintRepository,
    IUserService userService,
    IProjectRepository projectRepository,
    IMessageSettingsService messageSettingsService,
    IGenericViewService genericViewService,
    IProjectTaskAttributeRepository projectTaskAttributeRepository,
    ICustomViewService customViewService,
    IProjectLabelRepository projectLabelRepository) : Storage.Server.Services.Impl.Projects.IProjectTaskExportFieldHelper
{
    /// <summary>
    /// Maps a user id to the display name GetDisplayName chose. Nothing here removes entries, so
    /// once a name is resolved it is reused for every later performer cell handled by this
    /// instance.
    /// </summary>
    private readonly Dictionary<long, string> _userNameCache = new Dictionary<long, string>();

    /// <inheritdoc />
    public string MapField(MapFieldRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        ProjectTaskFieldName field = request.Field;
        CalendarTimeZone timeZone = request.TimeZone;
        // Lower-casing makes the matching case-insensitive, so "DueDate" and "duedate" reach the
        // same case. Numeric names such as "42" reach no named case and go to the default branch
        // as custom attribute ids.
        string fieldName = field.Name.ToLowerInvariantLocal();
        string culture = request.Culture;
        ProjectTaskModel item = request.Item;
            string url = request.Url;
        // A field with no matching case, or whose data is missing, leaves this empty string as the
        // cell.
        string resultString = string.Empty;

        switch (fieldName)
        {
            case "type":
                // Only the first type returned for this TypeId is used. If none is found,
                // GetValue(null) yields an empty string; otherwise the name comes back wrapped in
                // quotes.
                resultString = GetValue(projectTaskRepository.GetTypesByIds(new ProjectIdsRequest { Ids = [item.TypeId] })
                    .FirstOrDefault()?.Name);
                break;

            // Both "name" and "title" export the task title, quoted by GetValue.
            case var _ when fieldName.Equals("name") || fieldName.Equals("title"):
                resultString = GetValue(item.Title);
                break;
            case "duedate":
                resultString = GetValue(item.DueDate, timeZone);
                break;
            case "timeleft":
                resultString = GetValue(item.TimeLeft) ?? "";
                break;
            case "timespent":
                resultString = GetValue(item.TimeSpent) ?? "";
                break;
            case "priority":
                // Integer values outside TaskPriority give an empty cell, not a number.
                resultString = GetPriorityLocalized(item.Priority, culture);
                break;
            case "author":
                // The author cell uses only the contact's full name, with no email or id fallback,
                // unlike the performer cell.
                resultString = userService.Get(item.AuthorId)?.Contact?.GetFullName() ?? "";
                break;
            case "sprint":
                // Without a sprint id no repository call is made and the cell stays empty.
                if (item.SprintId.HasValue)
                {
                    resultString = projectSprintRepository.GetById(item.SprintId.Value)?.Name ?? "";
                }

                break;
            case "estimated":
                resultString = GetValue(item.Estimated) ?? "";
                break;
            case "enddate":
                resultString = GetValue(item.EndDate) ?? "";
                break;
            case "updated":
                resultString = GetValue(item.Updated, timeZone) ?? "";
                break;
            case "startdate":
                resultString = GetValue(item.StartDate) ?? "";
                break;
            case "id":
                // Ids and keys are written without quotes, unlike the fields passed through
                // GetValue(object).
                resultString = $"{item.Id}";
                break;
            case var _ when fieldName.Equals("key") || fieldName.Equals("code"):
                resultString = item.Key ?? "";
                break;
            case "url":
                // For example, a Url of "base" and a Key of "ABC-1" give "base/issues/ABC-1".
                resultString = url + "/issues/" + item.Key ?? "";
                break;
            case "description":
                // The description HTML is flattened to plain text first and then quoted, so a
                // quote inside it becomes an apostrophe.
                resultString = GetValue(GetHtmlContent(item.Description)) ?? "";
                break;
            case "status":
                if (item.Status.HasValue)
                {
                    resultString = GetValue(projectRepository.GetStatusTypes(item.Status.Value)?.Name) ?? "";
                }

                break;
            case "performer":
                if (item.Performers.FastAny())
                {
                    var names = new List<string>();

                    // Distinct keeps each performer once. All names are joined and the result is
                    // quoted once as a whole, so ids 5, 5 and 7 give "\"A, B\"" when those ids
                    // resolve to A and B.
                    foreach (var performerId in item.Performers!.Distinct())
                    {
                        var performerName = GetDisplayName(performerId);
                        if (!string.IsNullOrWhiteSpace(performerName))
                        {
                            names.Add(performerName);
                        }
                    }

                    resultString = names.Count > 0 ? GetValue(string.Join(", ", names)) : string.Empty;
                }
                break;
            case "linked":
                {
                    // Only links whose ToId points away from this task are followed. The linked
                    // tasks' keys are joined without quotes.
                    var links = projectTaskRepository.GetLinks([item.Id]);
                    var linkedIds = links?.Select(x => x.ToId).ToList();
                    var linkedTasks = projectTaskRepository.GetByIds(linkedIds, null);
                    resultString = linkedTasks.FastAny() ? string.Join(", ", linkedTasks.Select(x => x?.Key).ToList()) : string.Empty;
                }
                break;
            case "parentid":
                if (item.ParentId.HasValue)
                {
                    // A parent id that resolves to no task leaves the cell empty.
                    var parentTask = projectTaskRepository.GetById(item.ParentId.Value, null);
                    if (parentTask != null)
                    {
                        resultString = parentTask.Key;
                    }
                }
                break;
            case "tags":
                {
                    // Two lookups: first the label links for this task, then the labels
                    // themselves. Their names are joined with ", " and not quoted.
                    var linkedTags = projectLabelRepository.GetLinksByIds([item.Id], EntityTypes.ProjectTask);
                    if (linkedTags.FastAny())
                    {
                        var tagIds = linkedTags.Select(x => x.LabelId).ToList();
                        var tags = projectLabelRepository.GetByIds(tagIds);
                        resultString = tags.FastAny()
                            ? string.Join(", ", tags.Select(x => x.Name).ToList())
                            : string.Empty;
                    }
                }
                break;
            default:
                // Here the field name stands for a custom attribute id. A name that is not
                // numeric, or an id with no non-empty value on this task, leaves the cell empty.
                if (item.Attributes != null)
                {
                    foreach (var attribute in item.Attributes)
                    {
                        if (long.TryParse(fieldName, out long attributeId) && attribute.AttributeId == attributeId &&
                            !string.IsNullOrEmpty(attribute.Value))
                        {
                            // Custom attribute values are wrapped in quotes to match GetValue for
                            // strings, with inner quotes turned into apostrophes. If several
                            // attributes share the id, the last non-empty value wins.
                            resultString =  $"\"{attribute.Value.Replace("\"", "'")}\"";
                        }
                    }
                }

                break;
        }

        // Removes a single outer pair of quotes, for example "\"Fix\"" becomes "Fix". Apostrophes
        // that replaced inner quotes stay as they are.
        if (request.IsReturnOriginal)
        {
            resultString = TrimQuotes(resultString);
        }

        return resultString;
    }

    /// <summary>
    /// Used when neither the request nor any custom view supplies fields. The property builds a new
    /// list on each access, so changes a caller makes to it do not carry over, and ViewName is left
    /// unset.
    /// </summary>
    private List<ProjectTaskFieldName> _defaultFields => [
        new("Id"), new("Key"), new("Url"), new("Title"), new("Description"), new("Status"),
        new("Performer"), new("Author") ];

    /// <inheritdoc />
    public List<ProjectTaskFieldName> GetFields(ExportProjectTasksRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        // When every requested field already has a header, the request list is returned as it is,
        // and no Linked or ParentId column is added.
        if (request.Fields.FastAny() && request.Fields!.All(x => x != null && !string.IsNullOrEmpty(x.ViewName)))
        {
            return request.Fields!;
        }

        // When Fields is not null this is the request's own list, so the headers set and the
        // columns appended below also change request.Fields.
        var fields = request.Fields ?? [];
        string userCulture = request.User.Culture ?? CultureConst.Default;
        // The headers setting is JSON holding Name and ViewName pairs for the user's culture. If
        // it is missing, the dictionary stays empty and headers come only from attribute names.
        var jsonFields = messageSettingsService.GetByKey("Export.Task.Headers", userCulture);

        List<ProjectTaskFieldName> dict = new List<ProjectTaskFieldName>();
        if (!string.IsNullOrEmpty(jsonFields))
        {
            dict = JsonConvert.DeserializeObject<List<ProjectTaskFieldName>>(jsonFields);
        }

        EntityTypes entityType = EntityTypes.Project;

        var entityIds = request.ProjectIds;
        // When sprint ids or task ids are given, views are looked up by sprint; otherwise by
        // project. The sprint ids are used even when only task ids were set.
        if (request.SprintIds.FastAny() || request.Ids.FastAny())
        {
            entityType = EntityTypes.Sprint;
            entityIds = request.SprintIds;
        }

        {
            // When CustomViewId has a value, this block is skipped and only fields already in the
            // request are used.
            if (!request.CustomViewId.HasValue)
            {
                var views = customViewService.GetByEntityIds(request.User, entityType, entityIds.ToList());
                if (!views.FastAny())
                {
                    views = customViewService.GetDefaultItems(entityType);
                }

                // For one project or sprint, only the view with the lowest Order is used. For
                // several, the displayed fields of every view are appended in turn, so a field
                // name can appear more than once.
                if (entityIds.Count == 1)
                {
                    views = [.. views.OrderBy((x) => x.Order).Take(1)];
                }

                foreach (var customView in views)
                {
                    if (customView != null && customView.Value != null && customView.Value is CustomViewValueEntity customViewValue && customViewValue.DisplayedFields != null)
                    {
                        // Within a view, only fields marked Display are kept, sorted by their
                        // Order, with one entry per key.
                        var context = customViewValue.DisplayedFields
                            .Where(x => x.Value != null && x.Value.Display)
                            .OrderBy(x => x.Value.Order)
                            .DistinctBy(x => x.Key).ToList();

                        if (context.FastAny())
                        {
                            fields.AddRange(context.Select(x => new ProjectTaskFieldName() { Name = x.Key }));
                        }
                    }
                }
            }
        }

        if (fields.FastAny())
        {
            foreach (var field in fields ?? new(0))
            {
                // Resolves the header of each field, including fields that came from the request
                // without one.
                field.ViewName = GetFieldViewName(field.Name, dict);
            }

            // Linked is always added after the chosen fields, and ParentId is added too unless
            // subtasks are excluded.
            fields.Add(new ProjectTaskFieldName() { Name = "Linked", ViewName = GetFieldViewName("Linked", dict) });

            if (request.Exclude != ItemsExcludeFilter.Subtasks)
            {
                fields.Add(new ProjectTaskFieldName() { Name = "ParentId", ViewName = GetFieldViewName("ParentId", dict) });
            }

            return fields;
        }

        return _defaultFields;
    }

    /// <summary>
    /// The dictionary is searched first with a case-insensitive name match. A numeric title that is
    /// not found there is treated as an attribute id, so "42" takes attribute 42's Name. Anything
    /// else gets an empty header.
    /// </summary>
    private string GetFieldViewName(string title, List<ProjectTaskFieldName> dict)
    {
        var name = dict.FirstOrDefault(x => x.Name.ToLowerInvariantLocal().Equals(title.ToLowerInvariantLocal(), StringComparison.Ordinal))?.ViewName;
        if (name != null)
        {
            return name;
        }
        if (long.TryParse(title, out var attributeId))
        {
            var attribute = projectTaskAttributeRepository.Get(attributeId).FirstOrDefault();
            if (attribute != null)
            {
                return attribute.Name;
            }
        }
        return string.Empty;
    }

    /// <inheritdoc />
    public List<ProjectTaskModel> SortAndOrderItems(IEnumerable<ProjectTaskModel> items)
    {
        // Groups tasks by ParentId. Only tasks with a null ParentId start a branch, so a task
        // whose parent is missing from items does not appear in the result.
        var lookup = items.ToLookup(x => x.ParentId);

        var roots = items.Where(x => x.ParentId == null).ToList();

        var result = new List<ProjectTaskModel>();

        foreach (var root in roots)
        {
            // Depth-first order: with roots A and B, where C is A's child, the result is A, C, B.
            // Siblings keep their input order.
            AddWithChildren(root, lookup, result);
        }
        return result;
    }

    private static void AddWithChildren(ProjectTaskModel current, ILookup<long?, ProjectTaskModel> lookup, List<ProjectTaskModel> result)
    {
        result.Add(current);

        if (!lookup[current.Id].Any())
        {
            return;
        }

        foreach (var child in lookup[current.Id])
        {
            AddWithChildren(child, lookup, result);
        }
    }

    /// <summary>
    /// Reads the localized priority JSON for the normalized culture and maps each Priority to its
    /// Text. A missing setting, a missing entry or a null text falls back to the enum name.
    /// Duplicate Priority entries in the JSON make ToDictionary throw.
    /// </summary>
    private string GetPriorityLocalized(int priorityValue, string? culture = null)
    {
        if (!Enum.IsDefined(typeof(TaskPriority), priorityValue))
        {
            return string.Empty;
        }

        var priority = (TaskPriority)priorityValue;
        culture = culture.NormalizeCulture();

        var json = messageSettingsService.GetByKey(
            "Export.Task.Priority",
            culture);

        if (string.IsNullOrWhiteSpace(json))
        {
            return priority.ToString();
        }

        var items = JsonConvert.DeserializeObject<List<LocalizedPriorityItem>>(json);
        var map = items?.ToDictionary(x => x.Priority, x => x.Text);

        return map != null && map.TryGetValue(priority, out var localized) && localized != null
            ? localized
            : priority.ToString();
    }

    /// <summary>
    /// Strips one pair of quotes only when both the first and the last character are quotes. A null
    /// value or a single character comes back unchanged.
    /// </summary>
    private static string? TrimQuotes(string? value)
    {
        if (value == null || value.Length < 2)
        {
            return value;
        }

        if (value[0] == '"' && value[^1] == '"')
        {
            return value[1..^1];
        }

        return value;
    }

    private static string GetHtmlContent(string itemDescription)
    {
        if (string.IsNullOrWhiteSpace(itemDescription))
        {
            return string.Empty;
        }

        try
        {
            var document = new HtmlDocument();
            document.LoadHtml(itemDescription);

            // Scripts and styles are removed first so their contents don't end up in InnerText.
            var elementsToRemove = document.DocumentNode.SelectNodes("//script|//style");
            if (elementsToRemove != null)
            {
                // The selection is copied with ToList before nodes are detached from the document.
                foreach (var node in elementsToRemove.ToList())
                {
                    node.Remove();
                }
            }

            var images = document.DocumentNode.SelectNodes("//img");
            foreach (var image in (images ?? Enumerable.Empty<HtmlNode>()).ToList())
            {
                // The image source is taken from src, then data-src, then a file stream path built
                // from data-id.
                var src = image.GetAttributeValue("src", string.Empty);
                if (string.IsNullOrWhiteSpace(src))
                {
                    src = image.GetAttributeValue("data-src", string.Empty);
                }

                if (string.IsNullOrWhiteSpace(src))
                {
                    var dataId = image.GetAttributeValue("data-id", string.Empty);
                    if (!string.IsNullOrWhiteSpace(dataId))
                    {
                        src = $"/api/v1/files/stream?id={dataId}";
                    }
                }

                // An empty alt falls back to the source's file name. An absolute URI is cut down
                // to its LocalPath first, dropping the query, so the built stream path gives
                // "stream?id=…".
                var altValue = WebUtility.HtmlDecode(image.GetAttributeValue("alt", string.Empty)).Trim();
                if (string.IsNullOrWhiteSpace(altValue))
                {
                    var fileSource = src;
                    if (!string.IsNullOrWhiteSpace(fileSource))
                    {
                        try
                        {
                            if (Uri.TryCreate(fileSource, UriKind.Absolute, out var uri))
                            {
                                fileSource = uri.LocalPath;
                            }

                            altValue = Path.GetFileName(fileSource) ?? string.Empty;
                        }
                        catch
                        {
                            altValue = string.Empty;
                        }
                    }
                }

                // Each image becomes text: "[alt](src)", "[alt]" when there is no source, the bare
                // source when there is no alt, or nothing.
                string replacementText;
                if (string.IsNullOrWhiteSpace(src))
                {
                    replacementText = string.IsNullOrWhiteSpace(altValue)
                        ? string.Empty
                        : $"[{altValue}]";
                }
                else
                {
                    replacementText = string.IsNullOrWhiteSpace(altValue)
                        ? src
                        : $"[{altValue}]({src})";
                }

                var textNode = document.CreateTextNode(replacementText);
                image.ParentNode?.ReplaceChild(textNode, image);
            }

            // Entities are decoded, and every run of whitespace, line breaks included, collapses
            // to one space.
            var result = HtmlEntity.DeEntitize(document.DocumentNode.InnerText);
            return Regex.Replace(result, @"\s+", " ").Trim();
        }
        catch (Exception)
        {
            // If anything fails, the raw HTML is returned with entities decoded and its tags still
            // in place.
            return HtmlEntity.DeEntitize(itemDescription);
        }
    }

    /// <summary>
    /// The offset is added to the full time before the date is taken, so the printed day is the
    /// day in the given zone.
    /// </summary>
    private static string GetValue(DateTime? item, CalendarTimeZone? zone = null)
    {
        if (item != null)
        {
            return $"{item.Value.AddMinutes(zone?.UtcOffsetMinutes ?? 0):yyyy-MM-dd}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Unlike the overload above, this one cuts the value to midnight before adding the offset, so
    /// a negative offset prints the previous day. When the value is null it returns the separator.
    /// </summary>
    private static string GetValue(DateTime? item, string separator, CalendarTimeZone? zone = null)
    {
        if (item != null)
        {
            return $"{item.Value.Date.AddMinutes(zone?.UtcOffsetMinutes ?? 0):yyyy-MM-dd}";
        }

        return separator;
    }

    /// <summary>
    /// A string is wrapped in quotes with its inner quotes turned into apostrophes, so a "b"
    /// becomes "a 'b'" inside quotes. Other values use their default text formatting.
    /// </summary>
    private static string GetValue(object? item)
    {
        if (item == null)
        {
            return string.Empty;
        }

        if (item is string)
        {
            return "\"" + item.ToString()?.Replace("\"", "'") + "\"";
        }

        return item is DateTime time ? $"{time}" : $"{item ?? ""}";
    }

    /// <summary>
    /// Tries the contact's full name, then the email, then the numeric id. The fallback is cached
    /// as well, so a user who can't be resolved is not looked up again.
    /// </summary>
    private string GetDisplayName(long userId)
    {
        if (_userNameCache.TryGetValue(userId, out var cached))
        {
            return cached;
        }

        var user = userService.Get(userId);
        var name = user?.Contact?.GetFullName();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = user?.Email;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = userId.ToString();
        }

        _userNameCache[userId] = name!;
        return name!;
    }

    /// <summary>
    /// Shape of one entry in the priority localization JSON.
    /// </summary>
    private class LocalizedPriorityItem
    {
        public TaskPriority Priority
        {
            get; set;
        }
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds the same key string that GetFields passes as a literal.
    /// </summary>
    public const string TaskHeadersyLocalizationKey = "Export.Task.Headers";
    /// <summary>
    /// Holds the same key string that GetPriorityLocalized passes as a literal.
    /// </summary>
    private const string TaskPriorityLocalizationKey = "Export.Task.Priority";
}
