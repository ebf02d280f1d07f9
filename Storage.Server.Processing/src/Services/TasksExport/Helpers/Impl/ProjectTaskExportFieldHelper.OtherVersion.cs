/*
 * Turns project tasks into the text of export cells and decides which columns an export has.
 * MapField switches on a lower-cased field name and either formats a task property directly or
 * resolves ids through the repositories and the user service; names it does not match are read as
 * custom attribute ids. GetFields builds the column list from the request, from the custom views
 * of the sprints or projects involved, and from localized header names in message settings, then
 * appends Linked and possibly ParentId. SortAndOrderItems puts each task right after its parent.
 * Resolved user names are cached in the instance and reused by every later MapField call.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal.Messages;
using Storage.Server.Dal.Projects;
using Storage.Server.Processing.Services.TasksExport.Entities;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Task = System.Threading.Tasks.Task;

namespace Storage.Server.Processing.Services.TasksExport.Helpers.Impl
{
    /// <summary>
    /// Dependencies arrive as primary constructor parameters and are used directly as captured
    /// values; the name cache is the only mutable state.
    /// </summary>
    public sealed class ProjectTaskExportFieldHelper(
        IProjectTaskRepository projectTaskRepository,
        IProjectSprintRepository projectSprintRepository,
        IUserService userService,
        IProjectRepository projectRepository,
        IMessageSettingsRepository messageSettingsRepository,
        IGenericViewService genericViewService,
        IProjectTaskAttributeRepository projectTaskAttributeRepository,
        ICustomViewService customViewService,
        IProjectLabelRepository projectLabelRepository) : IProjectTaskExportFieldHelper
    {
        /// <summary>
        /// Shape of each element of the JSON array stored under the priority localization key:
        /// Priority is matched against the enum value and Text is what gets printed.
        /// </summary>
        private sealed class LocalizedPriorityItem
        {
            public TaskPriority Priority { get; set; }
            public string Text { get; set; }
        }

        private const string TaskPriorityLocalizationKey = "Export.Task.Priority";
        public const string TaskHeadersyLocalizationKey = "Export.Task.Headers";

        /// <summary>
        /// Keyed by user id and holding whatever GetDisplayName settled on, including the bare id
        /// fallback; nothing removes entries, so a renamed user keeps the old text for the life of
        /// this instance.
        /// </summary>
        private readonly Dictionary<long, string> _userNameCache = new();

        /// <summary>
        /// Every branch writes into result, which starts empty, so a branch whose lookup finds
        /// nothing yields an empty cell. Text passed through GetValue(object) comes back quoted
        /// with inner double quotes turned into apostrophes, so a title of say "hi" becomes "say
        /// 'hi'" in quotes. Author, sprint, key and parent key are written unquoted.
        /// </summary>
        public string MapField(MapFieldRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var field = request.Field;
            var zone = request.TimeZone;
            // Lower-casing lets names such as "Title" or "ParentId" from GetFields match the
            // lower-case case labels.
            var fieldName = field.Name.ToLowerInvariantLocal();
            var culture = request.Culture;
            var item = request.Item;
            var url = request.Url;
            var result = string.Empty;

            List<long> temp;
            List<ProjectTask> items;
            List<EntityLinkedLabel> links;

            switch (fieldName)
            {
                case "type":
                    // Loads the task type by its single id and quotes its name; no type or no name
                    // gives an empty string.
                    result = GetValue(projectTaskRepository.GetTypesByIds(
                        new ProjectIdsRequest { Ids = [item.TypeId] })?.FirstOrDefault()?.Name);
                    break;
                case "name":
                case "title":
                    result = GetValue(item.Title);
                    break;
                case "duedate":
                    result = GetValue(item.DueDate, zone);
                    break;
                case "timeleft":
                    result = GetValue(item.TimeLeft) ?? "";
                    break;
                case "timespent":
                    result = GetValue(item.TimeSpent) ?? "";
                    break;
                case "priority":
                    result = GetPriorityLocalized(item.Priority, culture);
                    break;
                case "author":
                    // The author's full name is used as is, without quoting and without the email
                    // or id fallbacks that performers get.
                    result = userService.Get(item.AuthorId, false)?.Contact?.GetFullName() ?? "";
                    break;
                case "sprint":
                    if (item.SprintId != null)
                    {
                        result = projectSprintRepository.GetById(item.SprintId.Value)?.Name ?? "";
                    }

                    break;
                case "estimated":
                    result = GetValue(item.Estimated) ?? "";
                    break;
                case "enddate":
                    result = GetValue(item.EndDate) ?? "";
                    break;
                case "updated":
                    result = GetValue(item.Updated, zone) ?? "";
                    break;
                case "startdate":
                    result = GetValue(item.StartDate) ?? "";
                    break;
                case "id":
                    result = $"{item.Id}";
                    break;
                case "code":
                case "key":
                    result = item.Key ?? "";
                    break;
                case "url":
                    // A null key still produces the URL ending in "/issues/".
                    result = (url + "/issues/" + item.Key) ?? "";
                    break;
                case "description":
                    // The HTML description is reduced to plain text first and then quoted like
                    // other strings.
                    result = GetValue(GetHtmlContent(item.Description)) ?? "";
                    break;
                case "status":
                    if (item.Status != null)
                    {
                        result = GetValue(projectRepository.GetStatusTypes(item.Status.Value)?.Name) ?? "";
                    }

                    break;
                case "performer":
                    // Duplicate performer ids are collapsed, and each name comes through the
                    // cache, so names are quoted or bare ids as GetDisplayName produces them.
                    if (item.Performers.FastAny())
                    {
                        var performers = new List<string>();
                        foreach (var userId in item.Performers.Distinct())
                        {
                            var displayName = GetDisplayName(userId);
                            if (!string.IsNullOrWhiteSpace(displayName))
                            {
                                performers.Add(displayName);
                            }
                        }

                        result = performers.Count > 0 ? string.Join(", ", performers) : string.Empty;
                    }

                    break;
                case "linked":
                    // Follows the task's outgoing links by their target ids, loads those tasks and
                    // joins their keys with commas.
                    temp = projectTaskRepository.GetLinks([item.Id])?.Select(x => x.ToId).ToList();
                    items = projectTaskRepository.GetByIds(temp!);
                    result = items.FastAny() ? string.Join(", ", items.Select(x => x?.Key).ToList()) : string.Empty;
                    break;
                case "parentid":
                    if (item.ParentId != null)
                    {
                        // This loads the parent task, despite the variable name, and the cell
                        // shows the parent's key.
                        var childId = projectTaskRepository.GetById(item.ParentId.Value);
                        if (childId != null)
                        {
                            result = childId.Key;
                        }
                    }

                    break;
                case "tags":
                    // Labels are attached through link records typed as project tasks; the label
                    // ids from those links are loaded and their names joined.
                    links = projectLabelRepository.GetLinksByIds([item.Id], EntityTypes.ProjectTask);

                    if (links.FastAny())
                    {
                        var labels = projectLabelRepository.GetByIds(
                            links.Select(x => x.LabelId).ToList());

                        result = labels.FastAny()
                            ? string.Join(", ", labels.Select(x => x.Name).ToList())
                            : string.Empty;
                    }

                    break;

                default:
                    // Any field name not matched above is treated as a custom attribute id. A
                    // non-numeric name, or no attribute with a non-empty value, leaves the result
                    // empty. If several attributes share the id, the last one wins, and the value
                    // is quoted with inner quotes turned into apostrophes.
                    if (item.Attributes != null)
                    {
                        foreach (var val in item.Attributes)
                        {
                            if (
                                long.TryParse(fieldName, out var id) &&
                                val.AttributeId == id && !string.IsNullOrEmpty(val.Value))
                            {
                                result = "\"" + val.Value.Replace("\"", "'") + "\"";
                            }
                        }
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Being an expression-bodied property, each read builds a new list, so a caller that
        /// changes the returned list does not change later defaults.
        /// </summary>
        private List<ProjectTaskFieldName> _defaultFields => new List<ProjectTaskFieldName>()
        {
            new("Id"),
            new("Key"),
            new("Url"),
            new("Title"),
            new("Description"),
            new("Status"),
            new("Performer"),
            new("Author"),
        };

        /// <summary>
        /// A request whose fields all carry view names is returned untouched. Otherwise columns
        /// come from the request plus custom views, get view names from the localized header list,
        /// and end with Linked and, unless task items are excluded, ParentId.
        /// </summary>
        public List<ProjectTaskFieldName> GetFields(ExportProjectTasksRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // This early return skips custom views and also the appended Linked and ParentId
            // columns.
            if (request.Fields.FastAny() && request.Fields.All(x => x != null && !string.IsNullOrEmpty(x.ViewName)))
            {
                return request.Fields;
            }

            // When the request has a field list, settings is that same list, so the AddRange and
            // ViewName assignments below change the request's list.
            var settings = request.Fields ?? [];

            var culture = request.User.Culture ?? CultureConst.Default;

            // The header setting is a JSON array per language, matched case-insensitively; with
            // none for the culture defaultFields stays empty and every view name comes from
            // attribute lookup or is empty.
            var messageSettings = messageSettingsRepository.Get(TaskHeadersyLocalizationKey)?
                .FirstOrDefault(x => string.Equals(x.Lang, culture, StringComparison.OrdinalIgnoreCase))?.Value;

            var defaultFields = new List<ProjectTaskFieldName>();

            if (!string.IsNullOrEmpty(messageSettings))
            {
                defaultFields = JsonConvert.DeserializeObject<List<ProjectTaskFieldName>>(messageSettings);
            }

            // Project folders are the default scope; any sprint ids or task ids switch to sprint
            // views, and even with only task ids the sprint id list is what gets passed on.
            var entityType = EntityTypes.ProjectFolder;
            var entityIds = request.ProjectIds;

            if (request.SprintIds.FastAny() || request.Ids.FastAny())
            {
                entityType = EntityTypes.ProjectSprint;
                entityIds = request.SprintIds;
            }

            // With a custom view id in the request no views are read here and only the request's
            // own fields are used.
            if (!request.CustomViewId.HasValue)
            {
                var customViews = customViewService.GetByEntityIds(request.User, entityType,
                    entityIds.ToList());

                if (!customViews.FastAny())
                {
                    customViews = customViewService.GetDefaultItems(entityType);
                }

                // For a single sprint or project only the view with the lowest Order is used; with
                // several, fields of every view are appended, so two sprints both showing Title
                // give two Title columns.
                if (entityIds.Count == 1)
                {
                    customViews = customViews.OrderBy(x => x.Order).Take(1).ToList();
                }

                foreach (var view in customViews)
                {
                    if (view?.Value == null)
                    {
                        continue;
                    }

                    if (view.Value is not CustomViewValueEntity genericView || genericView.DisplayedFields == null)
                    {
                        continue;
                    }

                    // Keeps only displayed fields, sorted by their Order, and one entry per key
                    // within this view.
                    var fields = genericView.DisplayedFields
                        .Where(x => x.Value is { Display: true })
                        .OrderBy(x => x.Value.Order)
                        .DistinctBy(x => x.Key)
                        .ToList();

                    if (fields.FastAny())
                    {
                        settings.AddRange(fields.Select(x => new ProjectTaskFieldName()
                        {
                            Name = x.Key
                        }));
                    }
                }
            }

            // Nothing collected from request or views returns the fixed defaults, which skip
            // view-name lookup and the Linked and ParentId columns.
            if (!settings.FastAny())
            {
                return _defaultFields;
            }

            foreach (var item in settings ?? new List<ProjectTaskFieldName>(0))
            {
                item.ViewName = GetFieldViewName(item.Name, defaultFields);
            }

            settings.Add(new ProjectTaskFieldName() { Name = "Linked", ViewName = GetFieldViewName("Linked", defaultFields) });

            if (request.Exclude != ItemsExcludeFilter.TaskItems)
            {
                settings.Add(new ProjectTaskFieldName() { Name = "ParentId", ViewName = GetFieldViewName("ParentId", defaultFields) });
            }

            return settings;
        }

        /// <summary>
        /// Matches names case-insensitively by lower-casing both sides and returns the matching
        /// entry's ViewName as stored. A numeric name that has no match is read as an attribute id
        /// and gets the first attribute's name, so "42" becomes the name of attribute 42; anything
        /// else gets an empty string.
        /// </summary>
        private string GetFieldViewName(string title, List<ProjectTaskFieldName> dict)
        {
            var name = dict.FirstOrDefault(x => x.Name.ToLowerInvariantLocal().Equals(title.ToLowerInvariantLocal(), StringComparison.Ordinal));

            if (name != null)
            {
                return name.ViewName;
            }

            if (long.TryParse(title, out var id))
            {
                var attribute = projectTaskAttributeRepository.Get(id).FirstOrDefault();

                return attribute != null ? attribute.Name : string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Output is depth-first: each root in input order followed by its descendants, children in
        /// input order. A task whose parent id points outside the set is not reached and is left
        /// out, so roots A, child B of A and C whose parent is absent give [A, B].
        /// </summary>
        public List<ProjectTaskModel> SortAndOrderItems(IEnumerable<ProjectTaskModel> items)
        {
            var lookup = items.ToLookup(x => x.ParentId);

            var rootItems = items
                .Where(x => x.ParentId == null)
                .ToList();

            var sorted = new List<ProjectTaskModel>();

            foreach (var root in rootItems)
            {
                AddWithChildren(root, lookup, sorted);
            }

            return sorted;
        }

        /// <summary>
        /// Recursion depth equals nesting depth; a lookup of an id with no children gives an empty
        /// sequence, so the early return only skips an empty loop.
        /// </summary>
        private static void AddWithChildren(
            ProjectTaskModel current,
            ILookup<long?, ProjectTaskModel> lookup,
            List<ProjectTaskModel> result)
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
        /// An int outside the enum gives an empty string and a null culture falls back to the
        /// default one. Other cultures read a JSON array of priority and text pairs; a missing
        /// setting or a priority absent from it gives the enum name, and two entries for the same
        /// priority make ToDictionary throw.
        /// </summary>
        private string GetPriorityLocalized(int priorityValue, string culture = null)
        {
            if (!Enum.IsDefined(typeof(TaskPriority), priorityValue))
            {
                return string.Empty;
            }

            var priority = (TaskPriority)priorityValue;
            culture ??= CultureConst.Default;

            // Keep backend default behavior: en = enum name.
            if (string.Equals(culture, CultureConst.En, StringComparison.OrdinalIgnoreCase))
            {
                return priority.ToString();
            }

            var localized = messageSettingsRepository
                .Get(TaskPriorityLocalizationKey)?
                .FirstOrDefault(x => string.Equals(x.Lang, culture, StringComparison.OrdinalIgnoreCase))
                ?.Value;

            if (string.IsNullOrWhiteSpace(localized))
            {
                return priority.ToString();
            }

            var items = JsonConvert.DeserializeObject<List<LocalizedPriorityItem>>(localized);
            var map = items.ToDictionary(x => x.Priority, x => x.Text);

            map.TryGetValue(priority, out var text);
            return text ?? priority.ToString();
        }

        /// <summary>
        /// Parses the HTML, drops script and style elements, replaces each image with
        /// markdown-style text, then takes the inner text, decodes entities and collapses
        /// whitespace. If anything throws, the raw description is returned with only entities
        /// decoded, so tags remain.
        /// </summary>
        private static string GetHtmlContent(string itemDescription)
        {
            static string NormalizeWhitespace(string input)
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return string.Empty;
                }

                return Regex.Replace(input, "\\s+", " ").Trim();
            }

            if (string.IsNullOrWhiteSpace(itemDescription))
            {
                return string.Empty;
            }

            try
            {
                var document = new HtmlDocument();
                document.LoadHtml(itemDescription);

                var nodes = document.DocumentNode.SelectNodes("//script|//style");

                if (nodes != null)
                {
                    // Copying the node collection first means removing nodes does not alter the
                    // sequence being iterated.
                    foreach (var node in nodes.ToList())
                    {
                        node.Remove();
                    }
                }

                var imageNodes = document.DocumentNode.SelectNodes("//img");
                if (imageNodes != null)
                {
                    foreach (var imageNode in imageNodes.ToList())
                    {
                        // The image address is taken from src, then data-src, then built from
                        // data-id.
                        var src = imageNode.GetAttributeValue("src", string.Empty);
                        if (string.IsNullOrWhiteSpace(src))
                        {
                            src = imageNode.GetAttributeValue("data-src", string.Empty);
                        }

                        if (string.IsNullOrWhiteSpace(src))
                        {
                            var fileId = imageNode.GetAttributeValue("data-id", string.Empty);
                            if (!string.IsNullOrWhiteSpace(fileId))
                            {
                                // Keep markdown readable even if only ID is available.
                                src = $"/api/v1/files/stream?id={fileId}";
                            }
                        }

                        var alt = WebUtility.HtmlDecode(imageNode.GetAttributeValue("alt", string.Empty)).Trim();
                        if (string.IsNullOrWhiteSpace(alt))
                        {
                            var path = src;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                try
                                {
                                    if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
                                    {
                                        path = uri.LocalPath;
                                    }

                                    alt = System.IO.Path.GetFileName(path) ?? string.Empty;
                                }
                                catch
                                {
                                    alt = string.Empty;
                                }
                            }
                        }

                        // Both parts give [alt](src), only an address gives the bare address, only
                        // alt gives [alt], and neither leaves an empty text node, which removes
                        // the image.
                        var markdown = string.Empty;
                        if (string.IsNullOrWhiteSpace(src))
                        {
                            if (!string.IsNullOrWhiteSpace(alt))
                            {
                                markdown = "[" + alt + "]";
                            }
                        }
                        else
                        {
                            markdown = string.IsNullOrWhiteSpace(alt) ? src : $"[{alt}]({src})";
                        }

                        var textNode = document.CreateTextNode(markdown);
                        // An image without a parent node is left in place.
                        imageNode.ParentNode?.ReplaceChild(textNode, imageNode);
                    }
                }

                // Entities are decoded after the text is taken, and runs of any whitespace,
                // including newlines, become single spaces.
                return NormalizeWhitespace(HtmlEntity.DeEntitize(document.DocumentNode.InnerText));
            }
            catch (System.Exception)
            {
                return HtmlEntity.DeEntitize(itemDescription);
            }
        }

        /// <summary>
        /// The zone offset is added first and the time of day is then dropped, so the printed day
        /// is the date in that zone. With no zone the offset is 0.
        /// </summary>
        private static string GetValue(DateTime? item, CalendarTimeZone zone = null)
        {
            return item != null ? item.Value.AddMinutes(zone?.UtcOffsetMinutes ?? 0).Date.ToString("yyyy-MM-dd") : string.Empty;
        }

        /// <summary>
        /// Same conversion as the overload above, but a null date yields the supplied separator
        /// text rather than an empty string.
        /// </summary>
        private static string GetValue(DateTime? item, string separator, CalendarTimeZone zone = null)
        {
            return item != null ? item.Value.AddMinutes(zone?.UtcOffsetMinutes ?? 0).Date.ToString("yyyy-MM-dd") : separator;
        }

        /// <summary>
        /// Null gives an empty string, strings are quoted with inner double quotes turned into
        /// apostrophes, and dates and other values use their default string form, which depends on
        /// the current culture.
        /// </summary>
        private static string GetValue(object item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (item is string)
            {
                return "\"" + item.ToString()?.Replace("\"", "'") + "\"";
            }

            if (item is DateTime dateTime)
            {
                return $"{dateTime}";
            }

            var value = item ?? "";
            return $"{value}";
        }

        /// <summary>
        /// Tries the full name, then the email, then the plain id; names and emails are quoted by
        /// GetValue while the id is not. A whitespace-only name becomes a quoted space, which is
        /// not whitespace, so it is kept instead of falling back to the email.
        /// </summary>
        private string GetDisplayName(long userId)
        {
            if (_userNameCache.TryGetValue(userId, out var cached))
            {
                return cached;
            }

            var user = userService.Get(userId, false);
            var displayName = GetValue(user?.Contact?.GetFullName());

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = GetValue(user?.Email);
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = userId.ToString();
            }

            // The result is cached even when it is the id fallback, so a user with no name and no
            // email is only looked up once.
            _userNameCache[userId] = displayName;
            return displayName;
        }
    }
}
