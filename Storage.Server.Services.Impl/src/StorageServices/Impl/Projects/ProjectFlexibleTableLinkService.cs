/*
 * Manages links that attach flexible tables to projects: creating, changing, reading, reordering
 * and deleting them through the link repository. Every change first passes HasRights, which
 * requires the requested access to both the project and the table. Successful add, change and
 * delete calls are then written to the user action log by SaveAction. Reads check project rights
 * through the project service, and GetProjectIdsByTableId filters project ids lazily as the caller
 * enumerates them.
 */
using Storage.Dal.Projects;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.Projects;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Services.Projects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageServices.Impl.Projects
{
    public sealed class ProjectFlexibleTableLinkService : IProjectFlexibleTableLinkService
    {
        readonly IProjectFlexibleTableLinkRepository _repository;
        readonly IAccessRightsService _accessRightsService;
        readonly IProjectService _projectService;
        readonly IFlexibleTableService _flexibleTableService;
        readonly IUserActionService _userActionService;

        public ProjectFlexibleTableLinkService(
            IProjectFlexibleTableLinkRepository repository,
            IAccessRightsService accessRightsService,
            IProjectService projectService,
            IFlexibleTableService flexibleTableService,
            IUserActionService userActionService
        )
        {
            _repository = repository;
            _accessRightsService = accessRightsService;
            _projectService = projectService;
            _flexibleTableService = flexibleTableService;
            _userActionService = userActionService;
        }

        /// <summary>
        /// The caller's id becomes the owner id, and the action is logged from the link that the
        /// repository returns.
        /// </summary>
        public ProjectFlexibleTableLink Add(AddProjectFlexibleTableLinkRequest request, User user)
        {
            HasRights(request.ProjectId, request.TableId, user, AccessType.Edit);

            var savedLink = _repository.Save(Storage.Contracts.Helpers.ProjectFlexibleTableLinkMapper.Map(request, user.Id));

            SaveAction(savedLink, UserActionType.FlexibleTable_AddTableToProject, user);

            return savedLink;
        }

        public ProjectFlexibleTableLink Save(SaveProjectFlexibleTableLinkRequest request, User user)
        {
            // Without an Id there is no stored link to change, so the request is rejected. The
            // message then shows an empty id.
            if (!request.Id.HasValue)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, $"Id {request.Id} is incorrect");
            }

            var oldLink = _repository.Get(request.Id.Value);
            if (oldLink == null)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, $"Item is not exist");
            }

            // Edit rights are checked on both the stored pair and the requested pair. A link
            // therefore can neither be taken from nor moved onto a project or table the user
            // cannot edit.
            HasRights(oldLink.ProjectId, oldLink.TableId, user, AccessType.Edit);
            HasRights(request.ProjectId, request.TableId, user, AccessType.Edit);

            // The owner is copied from the stored link, so editing never changes who owns it.
            var mappedLink = Storage.Contracts.Helpers.ProjectFlexibleTableLinkMapper.Map(request, oldLink.OwnerId);

            var savedLink = _repository.Save(mappedLink);

            SaveAction(mappedLink, UserActionType.FlexibleTable_ChangeTableInProject, user, oldLink);

            return savedLink;
        }

        public ProjectFlexibleTableLink Get(long id, User user)
        {
            var item = _repository.Get(id);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");
            }

            // The link's own AccessType must be at least Read before the project check runs. A
            // failure here is reported as invalid data rather than as not found.
            var hasAccess = item.AccessType >= AccessType.Read;
            if (!hasAccess)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, $"There is no rights to FlexibleTable");
            }

            _projectService.CheckRights(user, item.ProjectId, AccessType.Read);

            return item;
        }

        public List<long> GetTableIdsByProjectId(long projectId, User user)
        {
            // Only project read rights are checked; the returned table ids are not filtered by
            // table rights.
            _projectService.CheckRights(user, projectId, AccessType.Read);

            var project = _repository.GetByProjectId(projectId);

            return project.Select(x => x.TableId)
                .ToList();
        }

        public IEnumerable<long> GetProjectIdsByTableId(
            long tableId,
            User user
        )
        {
            // The single table id is passed to the repository's GetByIds, and each returned link
            // contributes its project id.
            var links = _repository.GetByIds(new List<long> { tableId });
            var result = links.Select(x => x.ProjectId);

            // As an iterator, this method runs nothing until the caller enumerates, so repository
            // access and rights checks happen at that point. Projects for which CheckRights
            // returns null are left out.
            foreach (var projectId in result)
            {
                var project = _projectService.CheckRights(user, projectId, AccessType.Read);
                if (project == null)
                {
                    continue;
                }

                yield return projectId;
            }
        }

        public void UpdateOrder(ProjectFlexibleTableLink request, User user)
        {
            // Zero is the smallest accepted order; for example, -1 is rejected before any lookup.
            if (request.Order < 0)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, $"ProjectFlexibleTableLink Order {request.Order} is not valid");
            }

            // The link is found by its project and table pair instead of its id. A null list from
            // the repository counts as not found.
            var item = _repository.GetByProjectId(request.ProjectId)
                ?.FirstOrDefault(x => x.TableId == request.TableId);

            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink is not found ProjectId = {request.ProjectId} TableId = {request.TableId}");
            }

            HasRights(request.ProjectId, request.TableId, user, AccessType.Edit);

            _repository.UpdateOrder(request.ProjectId, request.TableId, request.Order);
        }

        public void Delete(long id, User user)
        {
            var item = _repository.Get(id);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"ProjectFlexibleTableLink not found {id}");
            }

            HasRights(item.ProjectId, item.TableId, user, AccessType.Edit);

            // The action is logged after the delete, using the link loaded beforehand, so the
            // record still holds its data.
            _repository.Delete(id);

            SaveAction(item, UserActionType.FlexibleTable_DeleteTableFromProject, user);
        }

        /// <summary>
        /// Throws instead of returning a result. Project rights are checked by the project service.
        /// Table rights count as granted whenever HasRights returns any value, and as denied only
        /// when it returns null.
        /// </summary>
        void HasRights(long projectId, long tableId, User user, AccessType accessType = AccessType.Edit)
        {
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, "User is null");
            }

            _projectService.CheckRights(user, projectId, accessType);

            var tableAccess = _flexibleTableService.HasRights(user, tableId, accessType);
            if (!tableAccess.HasValue)
            {
                throw new ApiException(ApiStatusCode.InvalidDataReceived, $"User does not have rights {accessType} to table {tableId}");
            }
        }

        /// <summary>
        /// Picks the payload shape by action type: add and delete store the link, a change also
        /// stores the old link, and any other type gets an empty base payload. The record is
        /// stamped in UTC and saved as a one-element batch.
        /// </summary>
        void SaveAction(ProjectFlexibleTableLink link, UserActionType userActionType, User user, ProjectFlexibleTableLink oldLink = null)
        {
            UserActionJsonBase json;
            switch (userActionType)
            {
                case UserActionType.FlexibleTable_AddTableToProject:
                case UserActionType.FlexibleTable_DeleteTableFromProject:
                    {
                        json = new ProjectFlexibleTableLinkUserActionJson
                        {
                            Link = link,
                            Context = user?.ApiContext
                        };

                        break;
                    }
                case UserActionType.FlexibleTable_ChangeTableInProject:
                    {
                        json = new ChangeProjectFlexibleTableLinkUserActionJson
                        {
                            Link = link,
                            OldLink = oldLink,
                            Context = user?.ApiContext
                        };

                        break;
                    }

                default:
                    {
                        json = new UserActionJsonBase();
                        break;
                    }
            }

            var userAction = new UserActionData
            {
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.ProjectFlexibleTableLinks,
                EntityId = link.Id,
                Type = userActionType,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = json
            };

            _userActionService.Save(new List<UserActionData> { userAction });
        }
    }
}
