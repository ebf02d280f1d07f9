/*
 * Manages links between projects and flexible tables. Calls are gated on project rights from the
 * project access-right service, and most writes also check table rights through the flexible table
 * service. Add, Save and Delete write through the repository and then store a user-action record
 * through SaveAction; UpdateOrder and ChangeState write without one. Add also shares with the
 * project owner when someone else creates the link. GetProjectIdsByTableId filters project ids
 * lazily by Read rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Contracts.Helpers;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.Projects;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectFlexibleTableLinkService : IProjectFlexibleTableLinkService
{
    private readonly IProjectFlexibleTableLinkRepository _repository;
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IFlexibleTableService _flexibleTableService;
    private readonly IUserActionService _userActionService;
    private readonly ISharedService _sharedService;

    public ProjectFlexibleTableLinkService(IProjectFlexibleTableLinkRepository repository,
        IProjectAccessRightService projectAccessRightService,
        IFlexibleTableService flexibleTableService,
        IUserActionService userActionService,
        ISharedService sharedService)
    {
        _repository = repository;
        _projectAccessRightService = projectAccessRightService;
        _flexibleTableService = flexibleTableService;
        _userActionService = userActionService;
        _sharedService = sharedService;
    }

    #region Main methods

    /// <summary>
    /// Table Edit rights are checked first and throw before the project check or the save runs.
    /// user.Id is passed where Save passes the existing OwnerId, so the caller becomes the link
    /// owner.
    /// </summary>
    public ProjectFlexibleTableLink Add(AddProjectFlexibleTableLinkRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        HasRightsToTable(request.TableId, user, AccessType.Edit);

        var project = _projectAccessRightService.CheckRights(user, request.ProjectId, AccessType.Edit);
        var link = _repository.Save(ProjectFlexibleTableLinkMapper.Map(request, user.Id));
        
        // A null project result skips sharing, and so does a caller who already owns the project.
        // Otherwise the owner is granted Create on a ProjectFlexibleTableLink entity whose id is
        // the table id.
        if (project is not null && project.OwnerId != user.Id)
            _sharedService.ShareEntity(new ShareEntityRequest
            {
                EntityType = EntityTypes.ProjectFlexibleTableLink,
                Ids = [request.TableId],
                Type = AccessType.Create,
                UserIds = [project.OwnerId],
                User = user
            });
        
        // The saved link is recorded, so EntityId comes from the link the repository returned.
        SaveAction(link, UserActionType.AddFlexibleProjectLink, user);

        return link;
    }

    public ProjectFlexibleTableLink Save(SaveProjectFlexibleTableLinkRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null Id is rejected before any lookup; the message then prints an empty value.
        if (!request.Id.HasValue)
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Id {request.Id} is incorrect");

        var existing = _repository.Get(request.Id.Value);
        if (existing is null)
            throw new ApiException(ApiStatusCode.NotAcceptable, "Item is not exist");

        // Both the stored pair and the requested pair are checked, so moving a link to another
        // project or table needs Edit on the old ends as well as the new ones.
        HasRights(existing.ProjectId, existing.TableId, user);
        HasRights(request.ProjectId, request.TableId, user);

        // The stored OwnerId is carried over, so an edit keeps the owner. The record stores the
        // mapped request item, with the stored link as the old value, rather than the repository's
        // returned copy.
        var item = ProjectFlexibleTableLinkMapper.Map(request, existing.OwnerId);
        var updated = _repository.Save(item);
        SaveAction(item, UserActionType.SaveFlexibleTableProjectLink, user, existing);

        return updated;
    }

    public ProjectFlexibleTableLink Get(long id, User user)
    {
        var link = _repository.Get(id);
        if (link is null)
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");

        // Links whose AccessType is below Read are refused before the project Read check runs.
        if (link.AccessType < AccessType.Read)
            throw new ApiException(ApiStatusCode.NotAcceptable, "There is no rights to FlexibleTable");
        
        _projectAccessRightService.CheckRights(user, link.ProjectId, AccessType.Read);

        return link;
    }

    /// <summary>
    /// Project Read rights are checked before the links are read, and only TableId is kept from
    /// each link.
    /// </summary>
    public List<long> GetTableIdsByProjectId(long projectId, User user)
    {
        _projectAccessRightService.CheckRights(user, projectId, AccessType.Read);
        return _repository.GetByProjectId(projectId).Select(x => x.TableId).ToList();
    }
    
    /// <summary>
    /// As an iterator, nothing runs at call time: the repository query and each per-project Read
    /// check happen while the caller enumerates. Projects whose check returns null are dropped
    /// without an error, and a project linked twice is yielded twice.
    /// </summary>
    public IEnumerable<long> GetProjectIdsByTableId(long tableId, User user)
    {
        var links = _repository.GetByIds(new ProjectFlexibleTableLinkRequest {TableIds = [tableId]});
        var projectIds = links.Select(x => x.ProjectId);

        foreach (var id in projectIds)
            if (_projectAccessRightService.CheckRights(user, id, AccessType.Read) is not null)
                yield return id;
    }

    public void UpdateOrder(ProjectFlexibleTableLink request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only negative positions are rejected, and this happens before any lookup; zero is
        // allowed.
        if (request.Order < 0)
            throw new ApiException(ApiStatusCode.NotAcceptable, $"ProjectFlexibleTableLink Order {request.Order} is not valid");
        
        // The link is found by scanning the project's links for the table id. The null-conditional
        // turns a null list into the not-found error, and rights are checked only after the link
        // is known to exist.
        var link = _repository.GetByProjectId(request.ProjectId)?.FirstOrDefault(x => x.TableId == request.TableId);
        if (link is null)
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink is not found ProjectId = {request.ProjectId} TableId = {request.TableId}");

        HasRights(request.ProjectId, request.TableId, user);
        _repository.UpdateOrder(request.ProjectId, request.TableId, request.Order);
    }
    
    public void ChangeState(ProjectFlexibleTableLink request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // There are two addressing modes. A positive Id loads the link and checks Edit on its
        // stored project, ignoring request.ProjectId; otherwise the link is addressed by ProjectId
        // and TableId. Only project rights are checked in either mode.
        if (request.Id > 0)
        {
            var link = _repository.Get(request.Id);
            if (link is null)
                throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {request.Id}");

            _projectAccessRightService.CheckRights(user, link.ProjectId, AccessType.Edit);
            _repository.ChangeState(request.Id, request.State);
            return;
        }

        _projectAccessRightService.CheckRights(user, request.ProjectId, AccessType.Edit);

        _repository.ChangeState(request.ProjectId, request.TableId, request.State);
    }
    
    public void Delete(long id, User user)
    {
        // The link is loaded first, so the rights check uses its stored pair and the record can
        // still carry the full link after the row is removed.
        var link = _repository.Get(id);
        if (link is null)
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");

        HasRights(link.ProjectId, link.TableId, user);

        _repository.Delete(id);
        SaveAction(link, UserActionType.DeleteProjectLink, user);
    }

    #endregion Main methods

    #region Private methods

    /// <summary>
    /// Throws on a null user, then checks project rights followed by table rights, both at one
    /// access type: Edit unless another is given.
    /// </summary>
    private void HasRights(long projectId, long tableId, User user, AccessType accessType = AccessType.Edit)
    {
        if (user == null)
            throw new ApiException(ApiStatusCode.NotAcceptable, "User is null");

        _projectAccessRightService.CheckRights(user, projectId, accessType);
        HasRightsToTable(tableId, user, accessType);
    }

    /// <summary>
    /// Any non-null result from the flexible table service counts as granted.
    /// </summary>
    private void HasRightsToTable(long tableId, User user, AccessType accessType = AccessType.Edit)
    {
        if (_flexibleTableService.HasRights(user, tableId, accessType) is null)
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have rights {accessType} to table {tableId}");
    }

    /// <summary>
    /// The switch picks the payload. Add and delete store the link, save stores the new and the old
    /// link, and any other type gets an empty base payload. A null user gives a null context and -1
    /// for both UserId and CustomerId.
    /// </summary>
    private void SaveAction(ProjectFlexibleTableLink link, UserActionType userActionType, User user,
        ProjectFlexibleTableLink oldLink = null)
    {
        var context = user?.ApiContext;
        UserActionJsonBase actionObject = userActionType switch
        {
            UserActionType.AddFlexibleProjectLink
                or UserActionType.DeleteProjectLink => new ProjectFlexibleTableLinkUserActionJson { Link = link, Context = context },
            UserActionType.SaveFlexibleTableProjectLink => new ChangeProjectFlexibleTableLinkUserActionJson
                { Link = link, OldLink = oldLink, Context = context },
            _ => new UserActionJsonBase()
        };

        var action = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.ProjectFlexibleTableLink,
            EntityId = link.Id,
            Type = userActionType,
            UserId = user?.Id ?? -1,
            CustomerId = user?.CustomerId ?? -1,
            Obj = actionObject
        };

        // The single entry is saved as a one-item batch.
        _userActionService.Save([action]);
    }
    #endregion Private methods
}
