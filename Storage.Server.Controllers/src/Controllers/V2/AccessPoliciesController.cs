/*
 * Exposes v2 HTTP endpoints to create, read, update and delete access policies and their members,
 * where each member ties a policy to a role or user entity. Actions turn request bodies into
 * AccessPolicy and AccessPolicyMember models, pass them to the injected IAccessPoliciesService,
 * and map the results to response DTOs. Creation stores the policy first so the Id it returns can
 * be stamped on the new members. Member endpoints check that the policy exists, then re-read its
 * members so the response shows stored state. Null bodies and unknown policies raise ApiException
 * with BadRequest and code 51027.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Dal.AccessPolicies.Dtos.Requests;
using Storage.Server.Dal.AccessPolicies.Dtos.Response;
using Storage.Server.Dal.AccessPolicies.Models;
using Storage.Server.Dal.AccessPolicies.Services;

namespace Storage.Server.Controllers.Controllers.V2;

[Route("api/v2/[controller]")]
public class AccessPoliciesController : BaseControllerV2
{
    /// <summary>
    /// Sole dependency; every action delegates persistence to this service.
    /// </summary>
    private readonly IAccessPoliciesService _accessPoliciesService;

    public AccessPoliciesController( IAccessPoliciesService accessPoliciesService )
    {
        _accessPoliciesService = accessPoliciesService;
    }

    [HttpPost]
    public IActionResult AddPolicy( [FromBody] UpsertAccessPolicyRequest request )
    {
        if ( request == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, "Request body is null" );

        // Zero is passed because no id exists yet; members below take createdPolicy.Id from the
        // service, not this value.
        var newPolicy = request.Map( 0 );

        AccessPolicy createdPolicy = _accessPoliciesService.AddPolicy( newPolicy );

        // Members are built only when at least one role or user is supplied; otherwise the
        // response is a plain AccessPolicyDto without a member list.
        if ( ( request.Roles != null && request.Roles.Count > 0 ) || ( request.Users != null && request.Users.Count > 0 ) )
        {
            var members = new List<AccessPolicyMember>();

            // For example, Roles [3, 7] and Users [12] yield three members: two with EntityType
            // Role and one with EntityType User.
            if ( request.Roles != null && request.Roles.Count > 0 )
                members.AddRange( request.Roles.Select( roleId => new AccessPolicyMember
                {
                    PolicyId = createdPolicy.Id, EntityId = roleId, EntityType = EntityTypes.Role
                } ) );

            if ( request.Users != null && request.Users.Count > 0 )
                members.AddRange( request.Users.Select( userId => new AccessPolicyMember
                {
                    PolicyId = createdPolicy.Id, EntityId = userId, EntityType = EntityTypes.User
                } ) );

            _accessPoliciesService.AddMembers( members );
            // The response is built from the locally built list rather than a fresh read from the
            // service.
            return Ok( AccessPolicyWithMembers.Map( createdPolicy, members ) );
        }

        return Ok( AccessPolicyDto.Map( createdPolicy ) );
    }

    [HttpGet]
    public IActionResult GetPolicies( [FromQuery] int? customerId )
    {
        // customerId is an optional query value; when absent, every policy is returned.
        if ( customerId.HasValue )
        {
            ICollection<AccessPolicy> result = _accessPoliciesService.GetPoliciesByCustomerId( customerId.Value );
            return Ok( AccessPolicyDto.MapList( result ) );
        }

        ICollection<AccessPolicy> policies = _accessPoliciesService.GetAllPolicies();
        return Ok( AccessPolicyDto.MapList( policies ) );
    }

    [HttpGet( "{id:int}" )]
    public IActionResult GetPolicyById( int id )
    {
        AccessPolicy policy = _accessPoliciesService.GetPolicyById( id );
        List<AccessPolicyMember> policyMembers = _accessPoliciesService.GetMembers( id ).ToList();
        return Ok( AccessPolicyWithMembers.Map( policy, policyMembers ) );
    }

    [HttpPatch( "{id:int}" )]
    public IActionResult UpdatePolicy( int id, [FromBody] UpsertAccessPolicyRequest request )
    {
        if ( request == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, "Request body is null" );

        // The route id becomes the policy id, and the same id is stamped as PolicyId on every
        // member below.
        var policy = request.Map( id );

        // An empty list is still passed to UpdatePolicy when neither Roles nor Users is given.
        var members = new List<AccessPolicyMember>();

        if ( request.Roles != null && request.Roles.Count > 0 )
            members.AddRange( request.Roles.Select( roleId => new AccessPolicyMember
            {
                PolicyId = id, EntityId = roleId, EntityType = EntityTypes.Role
            } ) );

        if ( request.Users != null && request.Users.Count > 0 )
            members.AddRange( request.Users.Select( userId => new AccessPolicyMember
            {
                PolicyId = id, EntityId = userId, EntityType = EntityTypes.User
            } ) );

        AccessPolicy updatedPolicy = _accessPoliciesService.UpdatePolicy( policy, members );
        // As in creation, members in the response come from the request, not from storage.
        return Ok( AccessPolicyWithMembers.Map( updatedPolicy, members ) );
    }

    [HttpDelete( "{id:int}" )]
    public IActionResult DeletePolicy( int id )
    {
        _accessPoliciesService.DeletePolicy( id );
        return NoContent();
    }

    [HttpPost( "{id:int}/members" )]
    public IActionResult AddMembers( int id, [FromBody] ICollection<AccessPolicyMemberRequest> request )
    {
        if ( request == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, "Request body is null" );

        // Existence is checked first so members are never written for a policy id the service
        // cannot find.
        AccessPolicy policy = _accessPoliciesService.GetPolicyById( id );

        if ( policy == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, $"Policy with id \"{id}\" was not found" );

        var members = request.Select( entity => new AccessPolicyMember
        {
            PolicyId = id, EntityId = entity.EntityId, EntityType = entity.EntityType
        } ).ToList();

        _accessPoliciesService.AddMembers( members );
        // Re-reading after the insert means the response lists earlier members as well as the ones
        // just added.
        List<AccessPolicyMember> updatedMembers = _accessPoliciesService.GetMembers( id ).ToList();
        return Ok( AccessPolicyWithMembers.Map( policy, updatedMembers ) );
    }

    [HttpGet( "{id:int}/members" )]
    public IActionResult GetMembers( int id )
    {
        AccessPolicy policy = _accessPoliciesService.GetPolicyById( id );

        if ( policy == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, $"Policy with id \"{id}\" was not found" );

        ICollection<AccessPolicyMember> members = _accessPoliciesService.GetMembers( id );
        // Unlike the other member endpoints, this returns the raw member models without the
        // policy.
        return Ok( members );
    }

    [HttpDelete( "{id:int}/members/{entityId:int}" )]
    public IActionResult DeleteMember( int id, int entityId, [FromQuery] EntityTypes entityType )
    {
        AccessPolicy policy = _accessPoliciesService.GetPolicyById( id );

        if ( policy == null )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, $"Policy with id \"{id}\" was not found" );

        // entityType is bound from the query string; Unknown is rejected before anything is
        // deleted.
        if ( entityType == EntityTypes.Unknown )
            throw new ApiException( ApiStatusCode.BadRequest, 51027, "Unknown entity type" );

        // The single route entityId is wrapped in a list of long, matching the service's bulk
        // delete signature.
        _accessPoliciesService.DeleteMembers( id, new List<long> { entityId }, entityType );
        List<AccessPolicyMember> updatedMembers = _accessPoliciesService.GetMembers( id ).ToList();
        return Ok( AccessPolicyWithMembers.Map( policy, updatedMembers ) );
    }
}
