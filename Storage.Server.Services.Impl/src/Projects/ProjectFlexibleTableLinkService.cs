/*
 * Links projects to flexible tables. Methods check project rights through the project access-right
 * service, most writes also check table rights, and then each reads or writes through the link
 * repository. Add, Save and Delete store a user-action record via SaveAction, filed under the
 * FlexibleTable entity type. Add also grants the project owner Edit access to the linked table
 * whenever the project check returns a project. GetProjectIdsByTableId is a lazy iterator, so its
 * rights checks run only as the result is enumerated.
 */
using Storage.Contracts.Helpers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.Projects;
using Storage.Server.Services.UserActions.Entities;
using UserActionJsonBase = Storage.Server.Services.UserActions.Entities.UserActionJsonBase;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectFlexibleTableLinkService : IProjectFlexibleTableLinkService
{
    private readonly Storage.Server.Dal.Projects.IProjectFlexibleTableLinkRepository _repository;
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IFlexibleTableService _flexibleTableService;
    private readonly Storage.Server.Services.UserActions.IUserActionService _userActionService;
    private readonly Storage.Server.Services.AccessRights.ISharedService _sharedService;
    
    public ProjectFlexibleTableLinkService(Storage.Server.Dal.Projects.IProjectFlexibleTableLinkRepository repository, IProjectAccessRightService projectAccessRightService, IFlexibleTableService flexibleTableService, Storage.Server.Services.UserActions.IUserActionService userActionService, Storage.Server.Services.AccessRights.ISharedService sharedService)
    {
        _repository = repository;
        _projectAccessRightService = projectAccessRightService;
        _flexibleTableService = flexibleTableService;
        _userActionService = userActionService;
        _sharedService = sharedService;
    }

    /// <summary>
    /// Добавление связки между проект собой и Универсальной таблицей.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    /// <exception cref="ApiException"></exception>
    public ProjectFlexibleTableLink Add(AddProjectFlexibleTableLinkRequest request, User user)
    {
        // Both arguments are required. Table rights are checked first at the default Edit access
        // and throw before the project check or the save.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        HasRightsToTable(request.TableId, user);

        var project = _projectAccessRightService.CheckRights(user, request.ProjectId, AccessType.Edit);

        // user.Id goes where Save passes the existing OwnerId, so the creator becomes the link
        // owner.
        var result = _repository.Save(ProjectFlexibleTableLinkMapper.Map(request, user.Id));

        // Sharing runs even when the owner is the caller; only a null project result from the
        // rights check skips it. The owner gets Edit on the FlexibleTable entity with the table
        // id, not on the link.
        if (project != null)
        {
            _sharedService.ShareEntity(new ShareEntityRequest
            {
                EntityType = EntityTypes.FlexibleTable,
                Ids = new List<long>
                {
                    request.TableId
                },
                Type = AccessType.Edit,
                UserIds = new List<long>
                {
                    project.OwnerId
                },
                User = user
            });
        }
        
        // The saved result is recorded, so EntityId comes from the link the repository returned.
        SaveAction(result, UserActionType.AddProjectFlexibleTableLink, user);

        return result;
    }

    /// <summary>
    /// Сохранение Ids
    /// </summary>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    /// <exception cref="ApiException"></exception>
    public ProjectFlexibleTableLink Save(SaveProjectFlexibleTableLinkRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A missing Id is rejected up front; the message prints an empty value because the
        // nullable is null.
        if (!request.Id.HasValue)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Id {request.Id} is incorrect");
        }

        // A missing link gives NotAcceptable here, whereas Get, UpdateOrder, ChangeState and
        // Delete answer NotFound.
        var link = _repository.Get(request.Id.Value);

        if (link == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Item is not exist");
        }

        // The stored pair is checked and then the requested pair, so moving a link needs Edit
        // rights on the old project and table as well as on the new ones.
        HasRights(link.ProjectId, link.TableId, user);

        HasRights(request.ProjectId, request.TableId, user);

        // The stored OwnerId is carried over, so an edit keeps the original owner. The record
        // holds the mapped request item, with the stored link as the old value, rather than the
        // repository's returned copy.
        var saveItem = ProjectFlexibleTableLinkMapper.Map(request, link.OwnerId);
        var result = _repository.Save(saveItem);
        
        SaveAction(saveItem, UserActionType.ChangeProjectFlexibleTableLink, user, link);

        return result;
    }

    public ProjectFlexibleTableLink Get(long id, User user)
    {
        var result = _repository.Get(id);

        if (result == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");
        }

       // Only links whose AccessType has a negative underlying value are refused; any non-negative
       // value passes on to the project check.
       if((int)result.AccessType < 0)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "There is no rights to FlexibleTable");
        }
       
       // проверяем доступ к проекту
       _projectAccessRightService.CheckRights(user, result.ProjectId);
        
        return result;
    }

    public List<long> GetTableIdsByProjectId(long projectId, User user)
    {
        // Project rights are checked in the two-argument form before the links are read, and only
        // TableId is kept from each link.
        _projectAccessRightService.CheckRights(user, projectId);

        return _repository.GetByProjectId(projectId).Select(x => x.TableId).ToList();
    }

    /// <summary>
    /// Being an iterator, this runs the repository query on first enumeration, not at call time.
    /// Each project id is yielded only when its rights check returns a project, so ids without
    /// access are dropped without an error, and a project linked twice appears twice.
    /// </summary>
    public IEnumerable<long> GetProjectIdsByTableId(long tableId, User user)
    {
        var links = _repository.GetByIds(new ProjectFlexibleTableLinkRequest
        {
            TableIds = new List<long>
            {
                tableId
            }
        });
        
        var projectIds = links.Select(x => x.ProjectId);
        
        foreach (var projectId in projectIds)
        {
            var project = _projectAccessRightService.CheckRights(user, projectId);
            
            if (project != null)
            {
                yield return projectId;
            }
        }
    }

    public void UpdateOrder(ProjectFlexibleTableLink request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Zero is a valid order; only negatives are rejected, and before any lookup.
        if (request.Order < 0)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"ProjectFlexibleTableLink Order {request.Order} is not valid");
        }
        
        // The link is found by scanning every link of the project for the table id. The
        // null-conditional turns a null list into the not-found error, and existence is settled
        // before rights are checked.
        var links = _repository.GetByProjectId(request.ProjectId);
        
        var link = links?.FirstOrDefault(x => x.TableId == request.TableId);
        
        if (link is null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink is not found ProjectId = {request.ProjectId} TableId = {request.TableId}");
        }
        
        HasRights(request.ProjectId, request.TableId, user);

        _repository.UpdateOrder(request.ProjectId, request.TableId, request.Order);
    }

    public void ChangeState(ProjectFlexibleTableLink request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A positive Id addresses one link and checks Edit on its stored project; otherwise the
        // request's ProjectId and TableId address it. Either branch checks only project Edit
        // rights.
        if (request.Id > 0)
        {
            var link = _repository.Get(request.Id);

            if (link == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {request.Id}");
            }

            _projectAccessRightService.CheckRights(user, link.ProjectId, AccessType.Edit);

            _repository.ChangeState(request.Id, request.State);
        }
        else
        {
            _projectAccessRightService.CheckRights(user, request.ProjectId, AccessType.Edit);

            _repository.ChangeState(request.ProjectId, request.TableId, request.State);
        }
    }

    public void Delete(long id, User user)
    {
        // Loading first gives the rights check the stored pair and keeps the full link for the
        // record after the row is removed.
        var link = _repository.Get(id);

        if (link == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");
        }
        
        HasRights(link.ProjectId, link.TableId, user);

        _repository.Delete(id);
        
        SaveAction(link, UserActionType.RemoveProjectFlexibleTableLink, user);
    }

    /// <summary>
    /// A null user is rejected with NotAcceptable. Project and table rights are then checked at one
    /// access type, Edit by default.
    /// </summary>
    private void HasRights(long projectId, long tableId, User user, AccessType accessType = AccessType.Edit)
    {
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "User is null");
        }
        
        _projectAccessRightService.CheckRights(user, projectId, accessType);
       
        HasRightsToTable(tableId, user, accessType);
    }

    private void HasRightsToTable(long tableId, User user, AccessType accessType = AccessType.Edit)
    {
        // The flexible table service returns a nullable here: any value counts as granted, and
        // only an empty result throws.
        if (!_flexibleTableService.HasRights(user, tableId, accessType).HasValue)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have rights {accessType} to table {tableId}");
        }
    }
    
    private void SaveAction(Contracts.Projects.ProjectFlexibleTableLink link, UserActionType userActionType, User user, Contracts.Projects.ProjectFlexibleTableLink oldLink = null)
    {
        var context = user?.ApiContext;

        // The last arm is a type pattern that matches every value of the enum. It acts as the
        // default, giving an empty payload to action types other than the three handled.
        UserActionJsonBase json = userActionType switch
        {
            UserActionType.AddProjectFlexibleTableLink => new ProjectFlexibleTableLinkUserActionJson
            {
                Link = link,
                Context = context
            },
            UserActionType.ChangeProjectFlexibleTableLink => new ChangeProjectFlexibleTableLinkUserActionJson
            {
                Link = link,
                OldLink = oldLink,
                Context = context
            },
            UserActionType.RemoveProjectFlexibleTableLink => new ProjectFlexibleTableLinkUserActionJson
            {
                Link = link,
                Context = context
            },
            UserActionType => new UserActionJsonBase()
        };

        // The entry is filed under FlexibleTable with the link's id. A null user records -1 as
        // both UserId and CustomerId.
        var userAction = new Storage.Server.Dal.UserActions.Entities.UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.FlexibleTable,
            EntityId = link.Id,
            Type = userActionType,
            UserId = user?.Id ?? -1,
            CustomerId = user?.CustomerId ?? -1,
            Obj = json
        };
        
        _userActionService.Save(new List<Storage.Server.Dal.UserActions.Entities.UserActionData>
        {
            userAction
        });
    }
}
