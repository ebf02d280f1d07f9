/*
 * Creates, reads, updates and deletes a user's saved task filters, with repository lookups limited
 * to the user's customer. Reads go through GetReadable, which reports a filter as not found unless
 * the user owns it or it is shared, and the user can view tasks in every project it names. Writes
 * go through GetEditable, which also requires ownership or, for a shared filter, project-settings
 * rights on all its projects. Validate trims the name, checks sizes and conditions, normalizes the
 * project list in place on the request and checks visibility. Fill then copies the request onto
 * the entity, storing conditions as JSON text that ToModel parses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectSavedFilterService : IProjectSavedFilterService
{
    /// <summary>
    /// Creating beyond the per-user count raises a conflict; exceeding any other limit raises a bad
    /// request.
    /// </summary>
    public const int MaxFiltersPerUser = 100;
    public const int MaxConditions = 50;
    public const int MaxNameLength = 256;
    public const int MaxQueryLength = 4000;
    public const int MaxFieldNameLength = 128;
    public const int MaxProjects = 100;

    private readonly IProjectSavedFilterRepository _repository;
    private readonly IProjectAccessRightService _projectAccessRightService;

    public ProjectSavedFilterService(
        IProjectSavedFilterRepository repository,
        IProjectAccessRightService projectAccessRightService)
    {
        _repository = repository;
        _projectAccessRightService = projectAccessRightService;
    }

    /// <summary>
    /// Asks the access-right service once for all distinct project ids of the candidates, then
    /// drops any filter naming a project the user cannot view. Filters without projects are always
    /// kept. Example: filters on {1,2} and {3}, where the user can view 1 and 3, leave only the
    /// second.
    /// </summary>
    public List<ProjectSavedFilter> GetList(long? projectId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // A given project is checked with CheckRights before the list is read.
        if (projectId is not null)
            _projectAccessRightService.CheckRights(user, projectId.Value, AccessType.ViewTask, false);

        var entities = _repository.GetAvailable(user.CustomerId, user.Id, projectId);
        var projectIds = entities
            .Where(x => x.ProjectIds is not null)
            .SelectMany(x => x.ProjectIds!)
            .Distinct()
            .ToList();
        var available = GetAccessible(user, projectIds, AccessType.ViewTask);

        // CanEdit runs per returned filter and can issue its own rights query for each.
        return entities
            .Where(x => x.ProjectIds is null || x.ProjectIds.All(available.Contains))
            .Select(x => ToModel(x, CanEdit(x, user)))
            .ToList();
    }

    public ProjectSavedFilter Get(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entity = GetReadable(id, user);
        return ToModel(entity, CanEdit(entity, user));
    }

    public ProjectSavedFilter Create(SaveProjectSavedFilterRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var name = Validate(request, user);
        // Counts every filter the user owns; with 100 already stored, the create is refused.
        if (_repository.CountByOwner(user.Id) >= MaxFiltersPerUser)
            throw new ApiException(ApiStatusCode.Conflict, 51027, $"Saved filters limit exceeded: {MaxFiltersPerUser}");
        // Create passes 0 as the excluded id, while Update passes the filter's own id so keeping
        // its current name is allowed.
        EnsureUniqueName(user.Id, name, 0);

        var entity = new ProjectSavedFilterEntity { CustomerId = user.CustomerId, OwnerId = user.Id };
        Fill(entity, request, name);
        entity.Id = _repository.Insert(entity);
        // Reloads through Get so the result reflects the stored record and the computed CanEdit.
        return Get(entity.Id, user);
    }

    public ProjectSavedFilter Update(long id, SaveProjectSavedFilterRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entity = GetEditable(id, user);
        var name = Validate(request, user);
        // Uniqueness is checked among the owner's names, not the editor's, because a non-owner may
        // edit a shared filter.
        EnsureUniqueName(entity.OwnerId, name, id);
        // A non-owner editing a shared filter cannot change its visibility away from
        // AllProjectUsers.
        if (entity.OwnerId != user.Id && request.Visibility != ProjectSavedFilterVisibility.AllProjectUsers)
            throw new ApiException(ApiStatusCode.Permission, 51006, $"User cannot change visibility of saved filter {id}");
        Fill(entity, request, name);
        _repository.Update(entity);
        return Get(id, user);
    }

    public void Delete(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entity = GetEditable(id, user);
        _repository.Delete(entity.Id);
    }

    private ProjectSavedFilterEntity GetReadable(long id, User user)
    {
        var entity = _repository.Get(id, user.CustomerId);
        // Missing, other-customer and unreadable filters all produce the same not-found error.
        if (entity is null || !CanRead(entity, user)) throw NotFound(id);
        return entity;
    }

    private ProjectSavedFilterEntity GetEditable(long id, User user)
    {
        var entity = GetReadable(id, user);
        if (!CanEdit(entity, user)) throw new ApiException(ApiStatusCode.Permission, 51006, $"User cannot change saved filter {id}");
        return entity;
    }

    private bool CanRead(ProjectSavedFilterEntity entity, User user)
    {
        var isSharedFilter = entity.Visibility == (int)ProjectSavedFilterVisibility.AllProjectUsers;
        // Owners can read their private filters; anyone else needs a shared one, and both need
        // view rights on every listed project.
        if (entity.OwnerId != user.Id && !isSharedFilter) return false;
        return HasAllProjectsRights(user, entity.ProjectIds, AccessType.ViewTask);
    }

    private bool CanEdit(ProjectSavedFilterEntity entity, User user)
    {
        if (entity.OwnerId == user.Id) return true;
        // A filter without projects can be edited only by its owner.
        return entity.ProjectIds is not null &&
            entity.Visibility == (int)ProjectSavedFilterVisibility.AllProjectUsers &&
            HasAllProjectsRights(user, entity.ProjectIds, AccessType.ConfigurateProjectSettings);
    }

    private bool HasAllProjectsRights(User user, ICollection<long>? projectIds, AccessType accessType)
    {
        // A null or empty list means no project restriction, so the check passes.
        if (projectIds is null || projectIds.Count == 0) return true;
        var available = GetAccessible(user, projectIds, accessType);
        return projectIds.All(available.Contains);
    }

    private HashSet<long> GetAccessible(User user, ICollection<long> projectIds, AccessType accessType)
    {
        // Skips the access service call for an empty list.
        if (projectIds.Count == 0) return [];
        return _projectAccessRightService.HasRights(user, projectIds, accessType, true)
            .Select(x => x.Id)
            .ToHashSet();
    }

    private string Validate(SaveProjectSavedFilterRequest request, User user)
    {
        if (request is null) throw BadRequest("Empty request");
        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name)) throw BadRequest("Name is required");
        if (name.Length > MaxNameLength) throw BadRequest("Name is too long");
        // A null query passes, since the lifted comparison with null is false.
        if (request.Query?.Length > MaxQueryLength) throw BadRequest("Query is too long");

        ValidateFilters(request);
        // Written back so ValidateVisibility and Fill both see the normalized list.
        request.ProjectIds = NormalizeProjectIds(request.ProjectIds);
        ValidateVisibility(request, user);
        return name;
    }

    private static void ValidateFilters(SaveProjectSavedFilterRequest request)
    {
        var filters = request.Filters;
        var hasFilters = filters is { Count: > 0 };
        // Requires a non-blank query or at least one condition; conditions are checked only when
        // present.
        if (!hasFilters && string.IsNullOrWhiteSpace(request.Query)) throw BadRequest("Query or filters are required");
        if (!hasFilters) return;
        if (filters!.Count > MaxConditions) throw BadRequest("Too many filter conditions");

        foreach (var filter in filters)
        {
            if (filter is null || string.IsNullOrWhiteSpace(filter.FieldName)) throw BadRequest("Filter field name is required");
            if (filter.FieldName.Length > MaxFieldNameLength) throw BadRequest("Filter field name is too long");
            // Rejects numeric values cast into the enum that match none of its members.
            if (!Enum.IsDefined(filter.Compare)) throw BadRequest($"Unknown compare type {filter.Compare}");
        }
    }

    private void ValidateVisibility(SaveProjectSavedFilterRequest request, User user)
    {
        if (!Enum.IsDefined(request.Visibility)) throw BadRequest($"Unknown visibility {request.Visibility}");
        // Runs after normalization, so a shared filter whose ids were all zero or negative, such
        // as [0, -1], is rejected here.
        if (request.Visibility == ProjectSavedFilterVisibility.AllProjectUsers && request.ProjectIds is null)
            throw BadRequest("Shared filter requires projects");
        if (!HasAllProjectsRights(user, request.ProjectIds, AccessType.ViewTask))
            throw new ApiException(ApiStatusCode.Permission, 51006, "User does not have rights to all filter projects");
    }

    private static List<long>? NormalizeProjectIds(ICollection<long>? projectIds)
    {
        if (projectIds is null) return null;
        // Example: [5, 5, 0, 7] becomes [5, 7]; a list with nothing positive becomes null, meaning
        // no projects. The cap is applied after duplicates are removed.
        var result = projectIds.Where(x => x > 0).Distinct().ToList();
        if (result.Count > MaxProjects) throw BadRequest("Too many projects");
        return result.Count == 0 ? null : result;
    }

    private void EnsureUniqueName(long ownerId, string name, long excludeId)
    {
        if (_repository.ExistsByName(ownerId, name, excludeId))
            throw new ApiException(ApiStatusCode.Conflict, 51004, $"Saved filter '{name}' already exists");
    }

    private static void Fill(ProjectSavedFilterEntity entity, SaveProjectSavedFilterRequest request, string name)
    {
        entity.Name = name;
        entity.ProjectIds = request.ProjectIds?.ToArray();
        entity.Query = request.Query;
        entity.Visibility = (int)request.Visibility;
        entity.Order = request.Order;
        // An empty condition list is stored as null, which ToModel turns back into an empty list.
        entity.Filters = request.Filters is null || request.Filters.Count == 0
            ? null
            : JsonConvert.SerializeObject(request.Filters);
    }

    private static ProjectSavedFilter ToModel(ProjectSavedFilterEntity entity, bool canEdit)
    {
        return new ProjectSavedFilter
        {
            Id = entity.Id,
            OwnerId = entity.OwnerId,
            ProjectIds = entity.ProjectIds?.ToList() ?? [],
            Name = entity.Name,
            Query = entity.Query,
            Filters = string.IsNullOrEmpty(entity.Filters)
                ? []
                : JsonConvert.DeserializeObject<List<AdditionalTaskFilter>>(entity.Filters),
            Visibility = (ProjectSavedFilterVisibility)entity.Visibility,
            Order = entity.Order,
            CanEdit = canEdit,
            Created = entity.Created,
            Updated = entity.Updated,
        };
    }

    /// <summary>
    /// Shares error code 51027 with the per-user limit conflict in Create.
    /// </summary>
    private static ApiException BadRequest(string message)
        => new(ApiStatusCode.BadRequest, 51027, message);

    private static ApiException NotFound(long id)
        => new(ApiStatusCode.NotFound, 51001, $"Saved filter {id} not found");
}
