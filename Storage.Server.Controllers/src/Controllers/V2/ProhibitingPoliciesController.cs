/*
 * Exposes HTTP endpoints under api/v2 for prohibiting policies, their members (roles, users and
 * categories) and their prohibition rules, plus read-only lookups into the static catalog of
 * modules, actions, entities and parameters. Every endpoint delegates storage to the injected
 * policy service, and create, update and delete of a policy also write an audit record through
 * SaveUserAction. Member and rule endpoints load the policy first and reject a missing one before
 * changing anything. After most writes the policy or its members are read back, so the response
 * shows the stored state rather than the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Impl.ProhibitingPolicies;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Controllers.Controllers.V2
{
    /// <summary>
    /// Authorize and RequiresPermission sit on the class, so they apply to every action below,
    /// catalog lookups included; the [controller] token makes the base route
    /// api/v2/ProhibitingPolicies.
    /// </summary>
    [Authorize]
    [Route("api/v2/[controller]")]
    [RequiresPermission(new string[] { "filials.restrictions.management" })]
    public class ProhibitingPoliciesController : BaseControllerV2
    {
        // Handles policies, their members and their rules; most actions call it more than once per
        // request.
        private readonly IProhibitingPoliciesService _prohibitingPoliciesService;
        private readonly ICategoryService _categoryService;

        // Receives the audit records built in SaveUserAction.
        private readonly IUserActionService _userActionService;

        public ProhibitingPoliciesController(

            IProhibitingPoliciesService prohibitingPoliciesService,
            ICategoryService categoryService,
            IUserActionService userActionService)
        {
            _prohibitingPoliciesService = prohibitingPoliciesService;
            _categoryService = categoryService;
            _userActionService = userActionService;
        }

        // customerId is a non-nullable long, so if the query omits it, model binding passes 0 to
        // the category service.
        [HttpGet("categories")]
        public IActionResult GetCategories([FromQuery] long customerId)
        {
            return Ok(_categoryService.GetForPolicies(customerId));
        }

        [HttpPost]
        public IActionResult AddPolicy(
            [FromBody] UpsertProhibitingPolicyRequest request)
        {
            // Each validation failure in this controller throws ApiException with BadRequest and
            // the same code 51027; only the message tells the cases apart.
            if (request == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Request body is null");


            // The request is mapped with id 0, and the Id of the policy returned by AddPolicy is
            // what the members below are bound to.
            var addingPolicy = request.Map(0);

            var createdPolicy = _prohibitingPoliciesService.AddPolicy(addingPolicy);


            // Roles, Users and Categories may each be absent from the body; a missing list is
            // treated the same as an empty one.
            if (request.Roles?.Count > 0 || request.Users?.Count > 0 || request.Categories?.Count > 0)
            {
                // Members can only be built after the policy is stored, because each one needs
                // createdPolicy.Id.
                var newMembers = new List<ProhibitingPolicyMember>();
                if (request.Roles?.Count > 0)
                {
                    newMembers.AddRange(
                        request.Roles.Select(roleId => new ProhibitingPolicyMember
                        {
                            PolicyId = createdPolicy.Id,
                            EntityId = roleId,
                            EntityType = Contracts.EntityTypes.Role
                        })
                    );
                }

                if (request.Users?.Count > 0)
                {
                    newMembers.AddRange(
                        request.Users.Select(userId => new ProhibitingPolicyMember
                        {
                            PolicyId = createdPolicy.Id,
                            EntityId = userId,
                            EntityType = Contracts.EntityTypes.User
                        })
                    );
                }

                if (request.Categories?.Count > 0)
                {
                    newMembers.AddRange(
                        request.Categories.Select(userId => new ProhibitingPolicyMember
                        {
                            PolicyId = createdPolicy.Id,
                            EntityId = userId,
                            EntityType = Contracts.EntityTypes.Category
                        })
                    );
                }

                // Example: Roles [4], Users null, Categories [9, 12] gives three members: one Role
                // and two Category entries, all with the new policy's Id.
                _prohibitingPoliciesService.AddMembers(newMembers);

                // The audit record is written only after the members are stored, so a failure
                // while adding members leaves no create record.
                SaveUserAction(createdPolicy, UserActionType.CreateProhibitingPolicy);

                // This response holds the members built here, not members read back from storage,
                // unlike the update and member endpoints.
                return Ok(ProhibitingPolicyWithMembers.Map(createdPolicy, newMembers));
            }

            SaveUserAction(createdPolicy, UserActionType.CreateProhibitingPolicy);

            // With no members in the body the plain policy DTO is returned, so the response shape
            // depends on whether any list was non-empty.
            return Ok(ProhibitingPolicyDto.Map(createdPolicy));
        }

        // Any filter left out of the query is passed to the service as 0.
        [HttpGet]
        public IActionResult GetPolicies(
            [FromQuery] int? customerId,
            [FromQuery] int? module,
            [FromQuery] int? action)
        {
            var policies = _prohibitingPoliciesService
                .GetPolicies(
                    customerId ?? 0,
                    module ?? 0,
                    action ?? 0);

            return Ok(ProhibitingPolicyDto.MapList(policies));
        }

        // The int route constraint means a non-numeric id does not reach this action.
        [HttpGet("{id:int}")]
        public IActionResult GetPolicyById(int id)
        {
            var policy = _prohibitingPoliciesService.GetPolicyById(id);

            var members = _prohibitingPoliciesService.GetMembers(id).ToList();

            return Ok(ProhibitingPolicyWithMembers.Map(policy, members));
        }

        [HttpPatch("{id:int}")]
        public IActionResult UpdatePolicy(
            int id,
            [FromBody] UpsertProhibitingPolicyRequest request)
        {
            if (request == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Request body is null");

            // Unlike AddPolicy, the request is mapped with the route id so the service updates
            // that policy.
            var policy = request.Map(id);

            // Only non-empty lists produce new members; a null list and an empty list both add
            // nothing here.
            var newMembers = new List<ProhibitingPolicyMember>();

            if (request.Roles != null && request.Roles.Count != 0)
            {
                newMembers.AddRange(
                    request.Roles.Select(roleId => new ProhibitingPolicyMember
                    {
                        PolicyId = id,
                        EntityId = roleId,
                        EntityType = Contracts.EntityTypes.Role
                    })
                );
            }

            if (request.Users != null && request.Users.Count != 0)
            {
                newMembers.AddRange(
                    request.Users.Select(userId => new ProhibitingPolicyMember
                    {
                        PolicyId = id,
                        EntityId = userId,
                        EntityType = Contracts.EntityTypes.User
                    })
                );
            }

            if (request.Categories != null && request.Categories.Count != 0)
            {
                newMembers.AddRange(
                    request.Categories.Select(userId => new ProhibitingPolicyMember
                    {
                        PolicyId = id,
                        EntityId = userId,
                        EntityType = Contracts.EntityTypes.Category
                    })
                );
            }

            // The service receives the edited policy and the members built above together, and its
            // return value is the policy used for the audit record and response.
            var editedPolicy = _prohibitingPoliciesService.UpdatePolicy(policy, newMembers);
            // Categories is the one list where an empty array differs from null: [] removes every
            // existing category member, while null leaves them as they are.
            if (request.Categories != null && request.Categories.Count == 0)
            {
                // Example: existing category members 5 and 7 with Categories [] in the body gives
                // DeleteMembers(id, [5, 7], Category).
                var membersToDelete = _prohibitingPoliciesService
                    .GetMembers(id)
                    .Where(member => member.EntityType == Contracts.EntityTypes.Category)
                    .Select(member => member.EntityId)
                    .ToList();
                // The delete call is skipped when the policy has no category members.
                if (membersToDelete.Count != 0)
                    _prohibitingPoliciesService.DeleteMembers(id, membersToDelete, Contracts.EntityTypes.Category);
            }

            // Members are read back after any deletion, so the response shows categories removed
            // by the step above.
            SaveUserAction(editedPolicy, UserActionType.UpdateProhibitingPolicy);

            return Ok(ProhibitingPolicyWithMembers.Map(
                editedPolicy,
                _prohibitingPoliciesService
                    .GetMembers(id).ToList()));
        }

        [HttpDelete("{id:int}")]
        public IActionResult DeletePolicy(int id)
        {
            // The policy is loaded before deletion so SaveUserAction still has its Id, Name and
            // CustomerId once it is gone.
            var policy = _prohibitingPoliciesService.GetPolicyById(id);

            _prohibitingPoliciesService.DeletePolicy(id);

            SaveUserAction(policy, UserActionType.DeleteProhibitingPolicy);

            // A successful delete returns 204 with no body.
            return NoContent();
        }

        // Builds one audit record for the current identity and saves it as a one-item list.
        private void SaveUserAction(ProhibitingPolicy policy, UserActionType type)
        {
            // CurrentIdentity comes from BaseControllerV2; its user supplies both the record's
            // UserId and the ApiContext stored in the JSON payload.
            var user = CurrentIdentity.User;
            _userActionService.Save(new List<UserActionData>
            {
                new()
                {
                    // The timestamp is taken in UTC at the moment of saving, not from the policy.
                    Date = DateTime.UtcNow,
                    EntityType = Contracts.EntityTypes.Unknown,
                    EntityId = policy.Id,
                    Type = type,
                    UserId = user.Id,
                    CustomerId = (int)policy.CustomerId,
                    Obj = new ProhibitingPolicyUserActionJson
                    {
                        Context = user.ApiContext,
                        PolicyId = policy.Id,
                        PolicyName = policy.Name
                    }
                }
            });
        }

        // Unlike AddPolicy, the body here names each member's entity type directly, so one call
        // can add members of any mix of types.
        [HttpPost("{id:int}/members")]
        public IActionResult AddMembers(int id,
            [FromBody] ICollection<ProhibitingPolicyMemberRequest> request)
        {
            if (request == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Request body is null");

            // The policy is checked first so members are never added to a missing policy id.
            var policy = _prohibitingPoliciesService.GetPolicyById(id);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy with id \"{id}\" was not found");

            var newMembers = request
                .Select(entity => new ProhibitingPolicyMember
                    {
                        PolicyId = id,
                        EntityId = entity.EntityId,
                        EntityType = entity.EntityType
                    }).ToList();

            _prohibitingPoliciesService.AddMembers(newMembers);

            // The response lists every member of the policy after the insert, not only the ones
            // sent in this request.
            var members = _prohibitingPoliciesService.GetMembers(id).ToList();

            return Ok(ProhibitingPolicyWithMembers.Map(policy, members));
        }

        [HttpGet("{id:int}/members")]
        public IActionResult GetMembers(int id)
        {
            var policy = _prohibitingPoliciesService.GetPolicyById(id);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy with id \"{id}\" was not found");
            
            // Members are returned as the service yields them, without the policy wrapper the
            // other member endpoints use.
            var members = _prohibitingPoliciesService.GetMembers(id);

            return Ok(members);
        }

        [HttpDelete("{id:int}/members/{entityId:int}")]
        public IActionResult DeleteMember(
            int id,
            int entityId,
            [FromQuery] Contracts.EntityTypes entityType)
        {
            // The policy is checked before the entity type is validated, so a missing policy
            // reports "not found" even when the type is also Unknown.
            var policy = _prohibitingPoliciesService.GetPolicyById(id);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy with id \"{id}\" was not found");

            // Unknown is rejected because the delete below matches on entity type.
            if (entityType == Contracts.EntityTypes.Unknown)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Unknown entity type");
            }
            
            // The single int route value is passed in a one-item long list, matching the list form
            // the update endpoint uses for bulk category removal.
            _prohibitingPoliciesService.DeleteMembers(id, new List<long> {entityId}, entityType);

            var members = _prohibitingPoliciesService.GetMembers(id).ToList();

            return Ok(ProhibitingPolicyWithMembers.Map(policy, members));
        }

        [HttpPost("{policyId:int}/prohibitions")]
        public IActionResult AddProhibition(
            int policyId,
            [FromBody] ICollection<UpsertProhibitingPolicyRuleRequest> request)
        {
            if (request == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Request body is null");

            // The policy must exist before any rule is built from the body.
            var policy = _prohibitingPoliciesService.GetPolicyById(policyId);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy with id \"{policyId}\" was not found");

            // Each rule copies Module, EntityType, ActionType and RuleParams from its request
            // item, and PolicyId always comes from the route.
            var addingRules = request.Select(
                    prohibition => new ProhibitingPolicyRule
                    {
                        PolicyId = policyId,
                        Module = prohibition.Module,
                        EntityType = prohibition.EntityType,
                        ActionType = prohibition.ActionType,
                        RuleParams = prohibition.RuleParams,
                    }).ToList();

            _prohibitingPoliciesService.AddProhibitions(addingRules);

            // The policy is loaded again after the insert, so the response reflects the stored
            // rules.
            var editedPolicy = _prohibitingPoliciesService.GetPolicyById(policyId);

            return Ok(ProhibitingPolicyDto.Map(editedPolicy));
        }

        [HttpDelete("{policyId:int}/prohibitions")]
        public IActionResult DeleteProhibition(
            int policyId,
            [FromQuery] Contracts.EntityTypes entityType,
            [FromQuery] int actionType)
        {
            // The loaded policy is used below both for the existence check and to find the module
            // of the rule to delete.
            var policy = _prohibitingPoliciesService.GetPolicyById(policyId);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy with id \"{policyId}\" was not found");

            // Both query values are required; an omitted actionType binds to 0 and an omitted or
            // unmatched entityType to its default, and zero actionType or Unknown entityType is
            // rejected here. When no rule of the policy has both types, the module in the delete
            // request falls back to the enum default.
            if (entityType == Contracts.EntityTypes.Unknown || actionType == 0)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Unknown entity or action type");
            }

            // The rule to delete is named by entity type and action type; its module, which the
            // repository also matches, is taken from the policy's rule of those types.
            _prohibitingPoliciesService.DeleteProhibition(new ProhibitingPolicyRule
            {
                PolicyId = policyId,
                Module = policy.Prohibitions?.FirstOrDefault(x => x.EntityType == entityType && x.ActionType == actionType)?.Module ?? default,
                EntityType = entityType,
                ActionType = actionType
            });


            // Read again after the delete so the returned DTO no longer lists the removed rule.
            var editedPolicy = _prohibitingPoliciesService.GetPolicyById(policyId);


            return Ok(ProhibitingPolicyDto.Map(editedPolicy));
        }

        // Returns the whole static catalog held by ProhibitingPoliciesService.Prohibitions; no
        // storage is read.
        [HttpGet("actions")]
        public IActionResult GetAllActions()
        {
            var actions = ProhibitingPoliciesService.Prohibitions;
            
            return Ok(actions);
        }

        [HttpGet("actions/{module:int}")]
        public IActionResult GetProhibitionActions(int module)
        {
            // SingleOrDefault picks the catalog entry whose Module, cast to int, equals the route
            // value; the null-conditional stops the chain when no entry matches.
            var actions = ProhibitingPoliciesService.Prohibitions
                .SingleOrDefault(p => (int)p.Module == module)?.Actions;

            // A module whose action list is empty is rejected with BadRequest.
            if (actions?.Count == 0)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Invalid routing.");

            return Ok(actions);
        }

        [HttpGet("actions/{module:int}/{actionCode:int}")]
        public IActionResult GetProhibitionEntities(int module, int actionCode)
        {
            // Walks the catalog two levels: first the module entry, then its action with the given
            // ActionCode, and takes that action's entities.
            var entities = ProhibitingPoliciesService.Prohibitions
                .SingleOrDefault(p => (int)p.Module == module)?.Actions
                .SingleOrDefault(a => a.ActionCode == actionCode)?.Entities;

            // An action with an empty entity list is rejected with BadRequest.
            if (entities?.Count == 0)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Invalid routing.");

            return Ok(entities);
        }

        [HttpGet("actions/{module:int}/{actionCode:int}/{entity:int}")]
        public IActionResult GetProhibitionParams(int module, int actionCode, int entity)
        {
            // Example: route 2/5/3 finds the module entry with Module 2, its action with
            // ActionCode 5, then the entity with EntityType 3, and returns that entity's Params.
            var @params = ProhibitingPoliciesService.Prohibitions
                .SingleOrDefault(p => (int)p.Module == module)?.Actions
                .SingleOrDefault(m => m.ActionCode == actionCode)?.Entities
                .SingleOrDefault(a => (int)a.EntityType == entity)?.Params;

            // A matched entity whose Params list is empty is rejected with BadRequest.
            if (@params?.Count == 0)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    "Invalid routing.");

            return Ok(@params);
        }
    }
}
