/*
 * Serves the HTTP API for projects (task lists), their sprints and tasks, status sets,
 * attachments, invites and participant search. Most actions reject a null or malformed body or
 * query with 400, attach the caller from the inherited CurrentUser, and hand off to
 * IProjectService, returning its result through Ok. Invites go through ILinkService before
 * IProjectService sends them, and project and sprint names and descriptions pass through
 * IXssProtectionService before saving. The mass state-change action validates every entry first,
 * then groups entries by entity type and sends each one either to a delete call or to a
 * state-change call.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Storage.Server.Controllers.Controllers.Projects
{
    /// <summary>
    /// Every action requires an authenticated caller; CurrentUser is inherited from BaseController2
    /// and passed to each service call so the service can apply that user's rights.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectController : BaseController2
    {
        /// <summary>
        /// Sent as the 400 body when a state fails IsAllowedChangeState or an entry in a mass
        /// state-change request is invalid.
        /// </summary>
        private const string IncorrectStateMessage = "Incorrect state or entity in the request";
        private readonly IProjectService _projectService;
        private readonly ILinkService _linkService;
        private readonly IEntityParticipantsSearchService _entityParticipantsSearchService;
        private readonly IXssProtectionService _xssProtectionService;

        public ProjectController(IProjectService projectService,
            ILinkService linkService,
            IEntityParticipantsSearchService entityParticipantsSearchService,
            IXssProtectionService xssProtectionService)
        {
            _projectService = projectService;
            _linkService = linkService;
            _entityParticipantsSearchService = entityParticipantsSearchService;
            _xssProtectionService = xssProtectionService;
        }

        [HttpGet, Route("Items")]
        public async Task<IActionResult> Items()
        {
            var res = await _projectService.GetProjectsAsync(CurrentUser).ConfigureAwait(false);
            return Ok(res);
        }

        /// <summary>
        /// The filter body goes to the service unchanged along with CurrentUser; the GET overload
        /// above calls the same service method with no filter.
        /// </summary>
        [HttpPost, Route("Items")]
        public async Task<IActionResult> GetItems([FromBody] GetProjectTaskRequest request)
        {
            var res = await _projectService.GetProjectsAsync(CurrentUser, request).ConfigureAwait(false);
            return Ok(res);
        }

        [HttpGet, Route("AvailableStatuses")]
        public IActionResult AvailableStatuses(long id, EntityTypes entityType = EntityTypes.TaskList)
        {
            // The single id is wrapped in a one-element list so the batch status lookup behind
            // POST AvailableStatuses can also serve one entity.
            var statuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
            {
                EntityIds = new List<long> { id },
                EntityType = entityType
            }, CurrentUser);
            return Ok(statuses);
        }

        [HttpGet, Route("AvailableFeatures")]
        public IActionResult AvailableFeatures(EntityTypes entityType = EntityTypes.TaskList)
        {
            // Lists every defined ProjectFeatures value.
            var result = Enum.GetValues<ProjectFeatures>();
            return Ok(result);
        }

        [HttpGet, Route("SendInvite")]
        public IActionResult SendInvite(long id, string email, AccessType accessType = AccessType.Reader, string password = null, DateTime? expirationDate = null)
        {
            var user = CurrentUser;
            // Guards the later CurrentUser use: without a user, no link is created and the call
            // ends with an Unauthorized ApiException.
            if (user == null)
            {
                throw new ApiException(ApiStatusCode.Unauthorized);
            }

            // Each invite builds its own link: a fresh GUID Uid, bound to the TaskList entity for
            // that entity's lifetime, with the requested access level (Reader by default) and the
            // optional password and expiration passed as given.
            var linkItem = new LinkItem
            {
                EntityId = id,
                LifeTime = LinkLifeTimeType.EntityLifeTime,
                AccessType = accessType,
                EntityType = EntityTypes.TaskList,
                Uid = Guid.NewGuid().ToString(),
                Password = password,
                ExpirationDate = expirationDate
            };
            // The link must exist before SendInvite, which needs linkData; the response returns
            // only the link string so the caller can share it directly.
            var linkData = _linkService.CreateLink(linkItem, user, null, GetApiContext());
            _projectService.SendInvite(linkData, email, user);
            return Ok(linkData.Link);
        }

        [HttpGet, Route("CheckKey")]
        public IActionResult CheckKey(string key)
        {
            // The service returns nothing here, so a key it rejects has to surface as an
            // exception; once the call completes, the action always answers 200.
            _projectService.CheckProjectKey(key);
            return Ok();
        }

        [HttpGet, Route("GetDefaultStatuses")]
        public IActionResult GetDefaultStatuses(EntityTypes entityType = EntityTypes.TaskList)
        {
            // Uses the same lookup as GET AvailableStatuses but with entity id 0, so no existing
            // entity is named and the service supplies the statuses that apply by default.
            var statuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
            {
                EntityIds = new List<long> { 0 },
                EntityType = entityType
            }, CurrentUser);
            return Ok(statuses);
        }

        /// <summary>
        /// Get List of Statuses by EntityIds
        /// </summary>
        /// <param name="request">Request model with {entityIds[]} and {EntityType} </param>
        /// <returns>List of statuses</returns>
        [HttpPost, Route("AvailableStatuses")]
        [SwaggerResponse(200, "List of Statuses", typeof(List<ProjectStatusType>))]
        public IActionResult AvailableStatuses([FromBody] ProjectEntityStatusesRequest request)
        {
            // A missing body stops here with 400 and never reaches GetStatusTypes.
            if (request == null)
            {
                return BadRequest("Request is null or empty");
            }

            var statuses = _projectService.GetStatusTypes(request, CurrentUser);
            return Ok(statuses);
        }

        [HttpPost, Route("AddStatus")]
        public IActionResult AddStatus([FromBody] ProjectStatusType request)
        {
            // Unlike the other status actions, a null body throws instead of returning 400, while
            // a missing EntityId returns 400.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            if (request.EntityId == null)
            {
                return BadRequest();
            }
            // EntityType is always overwritten with TaskList, whatever the client sent, before the
            // status is saved through the batch Save as a one-element list.
            request.EntityType = EntityTypes.TaskList;
            var statuses = _projectService.Save(new List<ProjectStatusType> { request }, CurrentUser);
            return Ok(statuses);
        }

        [HttpPost, Route("Export")]
        public IActionResult Export([FromBody] GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // Any User value in the body is replaced with the session user before export; Import
            // below does the same.
            request.User = CurrentUser;
            var res = _projectService.ExportFullProject(request);
            return Ok(res);
        }

        [HttpPost, Route("Import")]
        public IActionResult Import([FromBody] ImportProjectRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            request.User = CurrentUser;

            var res = _projectService.ImportProject(request);
            return Ok(res);
        }

        [HttpPost, Route("SaveStatus")]
        public IActionResult SaveStatus([FromBody] ProjectStatusType[] array)
        {
            // Only a null array is rejected; an empty array goes to Save as an empty list.
            if (array == null)
            {
                return BadRequest();
            }

            var statuses = _projectService.Save(array.ToList(), CurrentUser);
            return Ok(statuses);
        }

        [HttpDelete, Route("DeleteStatus")]
        public IActionResult DeleteStatus([FromBody] ProjectMassRequest request, long? id = null, long? newId = null)
        {
            // A query id wins over the body: with id set, the body is ignored and newId is passed
            // along for that one status.
            if (id != null)
            {
                _projectService.DeleteStatus(id.Value, newId, CurrentUser);
                return Ok();
            }

            if (request?.Ids == null)
            {
                return BadRequest();
            }

            // Statuses are deleted one at a time with the same request.NewId for all; if a call
            // throws, the loop stops and the earlier calls have already run.
            foreach (var item in request.Ids)
            {
                _projectService.DeleteStatus(item, request.NewId, CurrentUser);
            }
            return Ok();
        }

        [HttpPost, Route("ChangeDefaultStatus")]
        public IActionResult ChangeDefaultStatus([FromBody] ProjectDefaultStatusRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            // The body's three fields are passed to the service separately, together with the
            // caller.
            var res = _projectService.ChangeProjectDefaultStatus(request.EntityId, request.EntityType, request.StatusId,
                CurrentUser);

            return Ok(res);
        }

        [HttpPut, Route("ChangeOrder")]
        public IActionResult ChangeOrder(long id, long order, long? parentId = null)
        {
            // The service takes parentId before order, so the argument order differs from this
            // action's parameter order.
            _projectService.UpdateProjectOrder(id, parentId, order, CurrentUser);
            return Ok();
        }

        [HttpPut, Route("ChangeState")]
        public IActionResult ChangeState(long id, ProjectState state)
        {
            // Only Active, Archived and MarkForDeletion pass; any other ProjectState returns 400
            // before the service is called.
            if (!IsAllowedChangeState(state))
            {
                return BadRequest(IncorrectStateMessage);
            }
            _projectService.ChangeProjectState(new List<long> { id }, CurrentUser, state);
            return Ok();
        }

        [HttpPut, Route("ChangeSprintState")]
        public IActionResult ChangeSprintState(long id, ProjectState state)
        {
            if (!IsAllowedChangeState(state))
            {
                return BadRequest(IncorrectStateMessage);
            }
            _projectService.ChangeSprintState(new List<long> { id }, CurrentUser, state);
            return Ok();
        }

        [HttpPost, Route("ChangeState")]
        public IActionResult ChangeState([FromBody] ProjectMassChangeStatusRequest request)
        {
            // A null body or a null ChangeStatus list returns 400 before the per-entry checks
            // below.
            if (request?.ChangeStatus == null)
            {
                return BadRequest("Null or empty");
            }
            // Every entry is checked before anything changes, so a single bad entry rejects the
            // whole request. An entry fails when it is null, has EntityId <= 0, has a state
            // outside Active, Archived and MarkForDeletion, or has a type other than TaskList,
            // Sprint or Task. An empty list is rejected too.
            if (request.ChangeStatus.Count == 0 || request.ChangeStatus.Any(x => x == null || x.EntityId <= 0
                                                                                            || !IsAllowedChangeState(x.State)
                                                                                            || x.EntityType is not EntityTypes.TaskList and not EntityTypes.Sprint and not EntityTypes.Task))
            {
                return BadRequest(IncorrectStateMessage);
            }
            // GroupBy keeps the order in which types first appear. For example, [Task 5 Archived,
            // TaskList 2 MarkForDeletion, Task 7 Active] runs Task 5 and then Task 7, and after
            // them deletes TaskList 2.
            var entityGroups = request.ChangeStatus.GroupBy(x => x.EntityType);
            foreach (var entityStatuses in entityGroups)
            {
                foreach (var item in entityStatuses.ToList())
                {
                    // Each guarded MarkForDeletion case comes before the plain case for its type,
                    // so deletion wins; with the order reversed, a MarkForDeletion entry would go
                    // to a state change.
                    switch (entityStatuses.Key)
                    {
                        case EntityTypes.TaskList when item.State == ProjectState.MarkForDeletion:
                            _projectService.DeleteProject(item.EntityId, CurrentUser);
                            break;
                        case EntityTypes.TaskList:
                            _projectService.ChangeProjectState(new List<long> { item.EntityId }, CurrentUser, item.State);
                            break;
                        case EntityTypes.Sprint when item.State == ProjectState.MarkForDeletion:
                            _projectService.DeleteSprint(item.EntityId, CurrentUser);
                            break;
                        case EntityTypes.Sprint:
                            _projectService.ChangeSprintState(new List<long> { item.EntityId }, CurrentUser, item.State);
                            break;
                        case EntityTypes.Task when item.State == ProjectState.MarkForDeletion:
                            // DeleteTask gets null as its third argument here.
                            _projectService.DeleteTask(item.EntityId, CurrentUser, null);
                            break;
                        case EntityTypes.Task:
                            _projectService.ChangeTaskState(new List<long> { item.EntityId }, CurrentUser, item.State);
                            break;
                    }
                }
            }

            return Ok();
        }

        [HttpPost, Route("ChangeSprintState")]
        public IActionResult ChangeSprintState([FromBody] ProjectMassRequest request)
        {
            // A null body throws, and a disallowed state returns 400; the whole Ids list then goes
            // to the service in a single call.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            if (!IsAllowedChangeState(request.State))
            {
                return BadRequest(IncorrectStateMessage);
            }
            _projectService.ChangeSprintState(request.Ids, CurrentUser, request.State);
            return Ok();
        }

        private static bool IsAllowedChangeState(ProjectState state)
        {
            // This is the one check on requested states, shared by the PUT and POST state actions.
            return state is ProjectState.Active or ProjectState.Archived or ProjectState.MarkForDeletion;
        }

        [HttpPut, Route("SprintChangeOrder")]
        public IActionResult SprintChangeOrder(long id, long order, long? projectId = null)
        {
            // The service takes order before projectId, matching this action's parameter order.
            _projectService.UpdateSprintOrder(id, order, projectId, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// Only a null or empty name is rejected; key generation itself is left to GenerateKey.
        /// </summary>
        [HttpGet, Route("GenerateKey")]
        public IActionResult Save(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return BadRequest();
            }

            var res = _projectService.GenerateKey(name);
            return Ok(res);
        }

        [HttpPost, Route("")]
        public IActionResult Save([FromBody] ProjectModel model)
        {
            if (model == null)
            {
                return BadRequest();
            }

            // Name and Description are sanitized in place before the model reaches Save, so the
            // stored values are the sanitized ones.
            model.Name = _xssProtectionService.Sanitize(model.Name);
            model.Description = _xssProtectionService.Sanitize(model.Description);

            var res = _projectService.Save(model, CurrentUser);
            return Ok(res);
        }

        [HttpPost, Route("SaveSprint")]
        public IActionResult SaveSprint([FromBody] SprintModel model)
        {
            if (model == null)
            {
                return BadRequest();
            }

            // Sprints get the same sanitizing of Name and Description as projects before saving.
            model.Name = _xssProtectionService.Sanitize(model.Name);
            model.Description = _xssProtectionService.Sanitize(model.Description);

            var res = _projectService.Save(model, CurrentUser);
            return Ok(res);
        }

        [HttpDelete, Route("Sprint")]
        public IActionResult Delete(long id)
        {
            _projectService.DeleteSprint(id, CurrentUser);
            return Ok();
        }

        [HttpPut, Route("LinkAttachment")]
        public IActionResult LinkAttachment(long entityId, long fileId, EntityTypes entityType = EntityTypes.Task, string name = null,
            ProjectAttachmentType type = ProjectAttachmentType.Digital)
        {
            // Both ids must be positive. The attachment's OwnerId is taken from the caller, not
            // from the request.
            if (entityId <= 0 || fileId <= 0)
            {
                return BadRequest();
            }

            var user = CurrentUser;
            var attachment = new ProjectAttachment
            {
                EntityId = entityId,
                EntityType = entityType,
                FileId = fileId,
                Name = name,
                OwnerId = user.Id,
                Type = type
            };
            var res = _projectService.Save(attachment, user);
            return Ok(res);
        }

        [HttpGet, Route("Attachment")]
        public IActionResult Attachment(long id, bool download = false, bool preview = false)
        {
            // Item1 is the content stream and Item2 the file record. A missing record returns 404,
            // and a record whose stream is missing returns 410 Gone. The preview flag is passed to
            // the service to choose what is streamed.
            var streamTuple = _projectService.GetAttachmentStream(id, CurrentUser, preview);
            if (streamTuple?.Item2 == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Attachment not found {id}");
            }
            var file = streamTuple.Item2;
            var downloadName = file.Name;
            // Without download, FileDownloadName stays null, so the response carries no download
            // file name.
            if (!download)
            {
                downloadName = null;
            }

            if (streamTuple.Item1 == null)
            {
                throw new ApiException(ApiStatusCode.Gone, $"File not found fileId:{file.Id} attachmentId:{id}");
            }

            // AddSecurePolicy is inherited and is called before the file result is built and
            // returned.
            AddSecurePolicy();
            // The stream is wrapped in ProxyMemoryStream, and range processing is enabled so
            // clients can request byte ranges of the attachment.
            var result = new FileStreamResultLocal(new ProxyMemoryStream(streamTuple.Item1), file.MimeType, true)
            {
                FileDownloadName = downloadName,
                EnableRangeProcessing = true
            };
            return result;
        }

        [HttpGet, Route("Attachments")]
        public IActionResult Attachment(long id, EntityTypes entityType)
        {
            // Lists the attachments of the entity with the given id and type for the caller.
            var result = _projectService.GetAttachments(id, entityType, CurrentUser);
            return Ok(result);
        }

        [HttpDelete, Route("Attachment")]
        public IActionResult Attachment([FromBody] ProjectMassRequest request, long? id = null)
        {
            // As with DeleteStatus, a query id wins over the body; with neither an id nor body
            // Ids, the result is 400.
            if (id != null)
            {
                _projectService.DeleteAttachment(id.Value, CurrentUser);
            }
            else if (request?.Ids != null)
            {
                foreach (var item in request.Ids)
                {
                    _projectService.DeleteAttachment(item, CurrentUser);
                }
            }
            else
            {
                return BadRequest("Incorrect request id is  null or request.Ids is null");
            }
            return Ok();
        }
        [HttpDelete, Route("")]
        public IActionResult Delete(long? id = null, string key = null)
        {

            // The id is tried first, then the key. For a key such as ABC with no matching project,
            // the result is 404; with neither an id nor a key, it is 400.
            if (id != null)
            {
                _projectService.DeleteProject(id.Value, CurrentUser);
                return Ok();
            }

            // A key is first resolved to a project through GetProject, and that project's Id is
            // then passed to DeleteProject.
            if (!string.IsNullOrWhiteSpace(key))
            {
                var project = _projectService.GetProject(CurrentUser, key);
                if (project == null)
                {
                    return NotFound($"Project not found {key}");
                }

                _projectService.DeleteProject(project.Id, CurrentUser);
                return Ok();
            }
            return BadRequest();
        }

        [HttpDelete, Route("ClearTrash")]
        public IActionResult ClearTrash()
        {
            // Clears the caller's trash in a single call to the service.
            _projectService.ClearTrash(CurrentUser);
            return Ok();
        }

        [HttpGet, Route("")]
        public IActionResult Get(long? id = null, string key = null)
        {
            // The id lookup wins over the key; a blank or whitespace key with no id returns 400.
            if (id != null)
            {
                return Ok(_projectService.GetProject(CurrentUser, id.Value));
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                return Ok(_projectService.GetProject(CurrentUser, key));
            }
            return BadRequest();
        }

        [HttpPost, Route("ParticipantsSearch")]
        public IActionResult SearchEntityParticipants([FromBody] EntityParticipantsSearchRequest request)
        {
            // EntityId must be at least 1. An EntityType of None defaults to TaskList, and User is
            // set from the session before the search.
            if (request == null || request.EntityId < 1)
            {
                return BadRequest("Empty or incorrect request");
            }

            if (request.EntityType == EntityTypes.None)
            {
                request.EntityType = EntityTypes.TaskList;
            }

            request.User = CurrentUser;
            var result = _entityParticipantsSearchService.SearchEntityParticipants(request);
            return Ok(result);
        }
    }

    /// <summary>
    /// Body of POST ChangeDefaultStatus: the entity, its type and the status to make its default.
    /// </summary>
    public sealed class ProjectDefaultStatusRequest
    {
        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public long StatusId { get; set; }
    }
}
