/*
 * Serves HTTP endpoints that delete, list, count and save groups, and that link or unlink a group
 * and entity ids. Every action that works on one group id first runs CheckRights. CheckRights asks
 * the group service whether the current user holds the needed access type and throws AccessDenied
 * if not, so the repository call after it runs only when access is granted. Listing and counting
 * go through the service with a GroupRequest built from the current user, the filter text and the
 * entity type. Saving and relation changes go straight to the repository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Groups;
using Storage.Server.Common.Consts;
using Storage.Server.Services.Groups;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class GroupsController : BaseController
    {
        /// <summary>
        /// The repository persists groups and their relations, while the service answers
        /// user-scoped queries and rights checks.
        /// </summary>
        private readonly IGroupRepository _groupRepository;
        private readonly IGroupService _groupService;

        public GroupsController(IGroupRepository groupRepository, IGroupService groupService)
        {
            _groupRepository = groupRepository;
            _groupService = groupService;
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long id)
        {
            // The rights check comes before the delete, so a denied caller leaves the group
            // untouched.
            CheckRights(id, AccessType.Delete);
            _groupRepository.Delete(id);
            return Ok();
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(EntityTypes type, string like = null)
        {
            var groups = _groupService.Get(new GroupRequest { User = CurrentUser, Like = like, EntityTypes = type });

            return Ok(groups);
        }

        [HttpGet]
        [Route("Count")]
        public IActionResult GetCount(string like, EntityTypes type)
        {
            var groups = _groupService.GetCount(new GroupRequest { User = CurrentUser, Like = like, EntityTypes = type });

            return Ok(groups);
        }

        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] GroupEntity request)
        {
            // Customer and owner are always overwritten from the signed-in user, so any values
            // sent in the body for these fields are ignored.
            request.CustomerId = CurrentUser.CustomerId;
            request.OwnerId = CurrentUser.Id;
            // An Id above zero means an update and needs Edit rights; an Id of zero or below goes
            // straight to Save with no rights check.
            if (request.Id > 0)
            {
                CheckRights(request.Id, AccessType.Edit);
            }
            var resp = _groupRepository.Save(request);
            return Ok(resp);
        }


        [HttpPut]
        [Route("AddRelation")]
        public IActionResult AddRelation(long id, long entityId)
        {
            CheckRights(id, AccessType.ShareManage);
            _groupRepository.AddRelation(id, entityId);
            return Ok();
        }

        [HttpPost]
        [Route("AddRelation")]
        public IActionResult AddRelation([FromBody] AddRemoveRelationRequest request)
        {
            // Only EntityIds is required, and Ids may be null or empty and Id may be zero, in
            // which case nothing is linked but Ok is still returned.
            if (request?.EntityIds == null)
            {
                return BadRequest();
            }

            if (request.Id > 0)
            {
                CheckRights(request.Id, AccessType.ShareManage);
            }

            foreach (var entityId in request.EntityIds)
            {
                // For every entity id, each group in Ids is checked and then linked, so 2 entity
                // ids and 3 group ids give 6 rights checks and 6 AddRelation calls. A denied group
                // throws partway through and leaves the links already added in place.
                if (request.Ids.FastAny())
                {
                    foreach (var id in request.Ids)
                    {
                        CheckRights(id, AccessType.ShareManage);
                        _groupRepository.AddRelation(id, entityId);
                    }
                }

                if (request.Id > 0)
                {
                    _groupRepository.AddRelation(request.Id, entityId);
                }
            }
            return Ok();
        }


        [HttpDelete]
        [Route("Relation")]
        public IActionResult DeleteRelation(long id, long entityId)
        {
            CheckRights(id, AccessType.ShareManage);
            _groupRepository.RemoveRelation(id, entityId);
            return Ok();
        }


        [HttpDelete]
        [Route("Relations")]
        public IActionResult DeleteRelation([FromBody] AddRemoveRelationRequest request)
        {
            if (request?.Ids == null)
            {
                return BadRequest("request or field Ids can not be null");
            }

            // Rights are checked once per group, before any of that group's links to the entity
            // ids are removed.
            foreach (var id in request.Ids)
            {
                CheckRights(id, AccessType.ShareManage);
                foreach (var entityId in request.EntityIds)
                {
                    _groupRepository.RemoveRelation(id, entityId);
                }
            }
            return Ok();
        }

        /// <summary>
        /// Shared guard for every action; throwing ends the request, so callers need no result
        /// check.
        /// </summary>
        void CheckRights(long id, AccessType accessType)
        {
            if (!_groupService.HasRights(id, CurrentUser, accessType))
            {
                throw new ApiException(ApiStatusCode.AccessDenied);
            }
        }

        [HttpGet]
        [Route("GetRelations")]
        public IActionResult GetRelations(long id)
        {
            // Reading relations needs only Read access, unlike adding or removing them, which
            // needs ShareManage.
            CheckRights(id, AccessType.Read);
            var ids = _groupRepository.GetRelations(id);
            return Ok(ids);
        }
    }
}
