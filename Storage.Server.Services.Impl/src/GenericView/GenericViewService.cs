/*
 * Stores and reads each user's view settings for entities, kept as JSON. Save checks the item,
 * stamps the owner and serializes Value into Json before the repository writes it. GetByOwner does
 * the reverse: it turns each stored Json back into Value and clears Json. For projects and
 * sprints, Value becomes a field map that is matched to the root project's features and task
 * attributes. GetForUser returns the stored views, or builds defaults from a message setting when
 * the user has none.
 */
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.GenericViews;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Documents;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.GenericView;

using Storage.Server.Contracts.Views;

public sealed class GenericViewService : IGenericViewService
{
    #region Dependency

    private readonly ILogger _logger;
    private readonly IGenericViewRepository _genericViewRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IDirectoryService _directoryService;
    private readonly IProjectSettingsService _projectSettingsService;
    private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
    private readonly IProjectSprintRepository _projectSprintRepository;
    private readonly IProjectRepository _projectRepository;

    public GenericViewService(ILoggerFactory loggerFactory, IGenericViewRepository genericViewRepository,
        IMessageSettingsService messageSettingsService, IDirectoryService directoryService,
        IProjectSettingsService projectSettingsService, IProjectTaskAttributeRepository projectTaskAttributeRepository,
        IProjectSprintRepository projectSprintRepository, IProjectRepository projectRepository)
    {
        _logger = loggerFactory.CreateLogger<GenericViewService>();
        _genericViewRepository = genericViewRepository;
        _messageSettingsService = messageSettingsService;
        _directoryService = directoryService;
        _projectSettingsService = projectSettingsService;
        _projectTaskAttributeRepository = projectTaskAttributeRepository;
        _projectSprintRepository = projectSprintRepository;
        _projectRepository = projectRepository;
    }

    #endregion

    /// <summary>
    /// Checks run in order: a null user throws ArgumentNullException, and every other bad input
    /// throws ApiException with NotAcceptable before anything is written.
    /// </summary>
    public GenericView Save(GenericView item, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (item == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "item cannot be null");
        }

        if (item.EntityType == EntityTypes.Unknown || item.EntityId == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
        }

        // Only directories need a lookup here: directories whose type is FileDepot cannot hold
        // view settings.
        if (item.EntityType == EntityTypes.Directory)
        {
            var directoryEntity = _directoryService.GetLocalDir(item.EntityId.Value);
            if (directoryEntity.Type == Storage.Server.Contracts.Files.DirectoryType.FileDepot)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable,
                    "You cannot save a view settings for this type of directory");
            }
        }

        // The owner always comes from the caller, whatever OwnerId the item carried, so a user
        // saves views only under their own id.
        item.OwnerId = user.Id;
        item.Json = null;
        // The repository persists Json, not Value, so Value must be serialized before Save.
        item.Json = JsonConvert.SerializeObject(item.Value);

        return _genericViewRepository.Save(item);
    }

    /// <summary>
    /// Returns the user's stored views, or defaults when none match. Defaults are built only when
    /// entityType is given and a default JSON exists under GenericView.{type}.Default; otherwise
    /// the list is empty.
    /// </summary>
    public List<GenericView> GetForUser(
        User user,
        EntityTypes? entityType = null,
        ICollection<long> entityIds = null,
        string type = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        // entityIds defaults to null but is required: leaving it out throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(entityIds);

        var result = GetByOwner(user.Id, entityType, entityIds, type);
        // Any stored match wins, so defaults never mix with saved views.
        if (result.FastAny()) return result;

        result = new List<GenericView>();
        if (entityType != null)
        {
            var defaultKey = GetDefaultEntityKey(entityType.Value);
            var defaultJson = _messageSettingsService.GetByKey(defaultKey);

            if (defaultJson != null)
            {
                // Project and sprint defaults pass through CheckProjectSettings, so each entity
                // gets its own tag and attribute visibility. Other types all share the same
                // untyped default.
                if (entityType is EntityTypes.Project or EntityTypes.Sprint)
                {
                    // With no ids, a single view with EntityId -1 is returned.
                    // CheckProjectSettings leaves that placeholder id unmatched to any project.
                    if (!entityIds.FastAny())
                    {
                        entityIds = new List<long>() { -1L };
                    }

                    //only for project setting to update their visibility on the fly
                    foreach (var i in entityIds)
                    {
                        result.Add(new GenericView
                        {
                            OwnerId = user.Id,
                            EntityType = entityType.Value,
                            EntityId = i,
                            Type = type,
                            Value = CheckProjectSettings(defaultJson, i, entityType.Value)
                        });
                    }
                }
                else
                {
                    if (!entityIds.FastAny())
                    {
                        entityIds = new List<long>() { -1L };
                    }

                    foreach (var i in entityIds)
                    {
                        result.Add(new GenericView
                        {
                            OwnerId = user.Id,
                            EntityType = entityType.Value,
                            EntityId = i,
                            Type = type,
                            Value = JsonConvert.DeserializeObject(defaultJson)
                        });
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The Project/Sprint branch depends on the requested entityType, not on each row. With
    /// entityType null, every row gets an untyped Value, even project rows.
    /// </summary>
    public List<GenericView> GetByOwner(
        long userId,
        EntityTypes? entityType = null,
        ICollection<long> entityIds = null,
        string type = null)
    {
        var result = _genericViewRepository.GetByOwner(userId, entityType, entityIds, type);

        if (entityType is EntityTypes.Project or EntityTypes.Sprint)
        {
            result.ForEach(x =>
            {
                x.Value = CheckProjectSettings(x.Json, x.EntityId, x.EntityType);
                // Json is cleared once converted, so callers see only Value.
                x.Json = null;
            });
        }
        else
        {
            result.ForEach(x =>
            {
                x.Value = JsonConvert.DeserializeObject(x.Json);
                x.Json = null;
            });
        }

        return result;
    }

    /// <summary>
    /// Обновит значения в представлении задач проекта согласно его сеттингам проекта
    /// </summary>
    private Dictionary<string, GenericFieldView> CheckProjectSettings(
        string json,
        long? entityId,
        EntityTypes entityType)
    {
        // If the JSON deserializes to null, an empty map is used, and the project fields are still
        // added.
        var values = JsonConvert.DeserializeObject<Dictionary<string, GenericFieldView>>(json) ?? new Dictionary<string, GenericFieldView>();
        if (entityType == EntityTypes.Sprint && entityId is > -1L)
        {
            // A sprint view takes its settings from the sprint's root project, or from its own
            // project when it has no root; the -1 placeholder id has no sprint to look up.
            var sprint = _projectSprintRepository.GetById(entityId.Value);
            //если Sprint - это подпроет, то нужно получить id корня проекта
            entityId = sprint.RootProjectId ?? sprint.ProjectId;
        }

        // A null or -1 id skips the update, so the map is returned as stored.
        if (entityId is > -1L) UpdateValueByProjectSettings(entityId.Value, values);
        return values;
    }

    /// <summary>
    /// Brings the map in line with the project's root. The tags entry and numeric attribute keys
    /// get their visibility from the root's features. Keys for attributes the root no longer has
    /// are removed, and missing ones are added hidden (Display false). Other keys are untouched.
    /// </summary>
    private void UpdateValueByProjectSettings(long entityId, Dictionary<string, GenericFieldView> values)
    {
        var project = _projectRepository.GetByIds(new List<long>() { entityId }).FirstOrDefault();
        // An unknown project leaves the values unchanged.
        if (project is null) return;

        // Settings are read from the root project: the stored RootProjectId first, then the parent
        // chain, then the project itself.
        if (project.RootProjectId is { } rootId)
        {
            entityId = rootId;
        }
        else if (project.ParentId is { } parentId)
        {
            // Loads the projects that GetDistinctWithParents returns for the parent and takes the
            // first one without a ParentId as the root.
            var projectRoot = _projectRepository.GetByIds(_projectRepository.GetDistinctWithParents(new List<long>() { parentId }))
                ?.FirstOrDefault(x => !x.ParentId.HasValue);
            entityId = projectRoot.Id;
        }
        else
        {
            entityId = project.Id;
        }

        //обновим visibility тегов
        var tagsEnabled = _projectSettingsService.IsEnabledFeature(entityId, ProjectFeatures.Labels);
        // A missing tags entry is appended: Order equals the current count, which places it last.
        if (!values.ContainsKey("tags"))
        {
            values.TryAdd("tags",
                new GenericFieldView { Order = values.Count, Display = false, IsVisible = tagsEnabled });
        }
        else
        {
            values["tags"].IsVisible = tagsEnabled;
        }


        var storyPointsEnabled = _projectSettingsService.IsEnabledFeature(entityId, ProjectFeatures.InStoryPoints);
        // File attributes are left out, so their keys count as invalid and are removed below.
        var attributes = _projectTaskAttributeRepository.Get(entityId, null)?
            .Where(x => x.Type != ProjectAttributeType.File).ToList();
        var attributesIds = attributes.Select(x => x.AttributeId).ToList();

        // Any key that parses as an integer is taken as an attribute id. For example, keys
        // {"name","tags","5","9"} with attributes {5,7} drop "9" here.
        var invalidStoryPoints = values
            .Keys
            .Where(key => int.TryParse(key, out var num) && !attributesIds.Contains(num))
            .ToList();
        foreach (var key in invalidStoryPoints) values.Remove(key);

        // Continuing the example: "5" only gets its visibility updated, and "7" is added with
        // Order 3. Removal ran first, so the count is 3 (name, tags, 5).
        foreach (var attribute in attributes)
        {
            var key = attribute.AttributeId.ToString();
            if (!values.ContainsKey(key))
            {
                values.TryAdd(key,
                    new GenericFieldView()
                    {
                        Order = values.Count, Display = false, IsVisible = storyPointsEnabled,
                        DisplayName = attribute.Name
                    });
            }
            else
            {
                values[key].IsVisible = storyPointsEnabled;
            }
        }
    }

    /// <summary>
    /// For example, EntityTypes.Project gives "GenericView.Project.Default".
    /// </summary>
    private static string GetDefaultEntityKey(EntityTypes entity) => $"GenericView.{entity}.Default";
}
