/*
 * Works out which permissions a close-sessions request needs by collecting the users who own the
 * sessions being closed. Targets come from an explicit UserId or, when that is absent, from
 * connection ids and connection keys that the connection repository resolves to owners. Each
 * target must exist. Closing one's own sessions needs the profile permission and closing others'
 * needs the users permission, so a request that mixes both asks for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Authentication;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.PermissionResolvers;

public sealed class UserProfileSessionsPermissionResolver : IResolvedPermissionResolver
{
    private readonly IConnectionRepository _connectionRepository;
    private readonly IUserRepository _userRepository;

    public UserProfileSessionsPermissionResolver(IConnectionRepository connectionRepository, IUserRepository userRepository)
    {
        _connectionRepository = connectionRepository;
        _userRepository = userRepository;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        var request = context.ActionArguments.Values.OfType<CloseSessionsRequest>().FirstOrDefault();
        if (request == null)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var currentUser = context.GetActualCurrentUser(_userRepository);
        var targetUserIds = new HashSet<long>();

        // The request is invalid when any connection key is the empty Guid, or when a UserId comes
        // together with connection keys. Without a UserId, it is also invalid when ids and keys
        // together exceed 500 (for example 300 ids plus 201 keys) or when any id is zero or
        // negative.
        if (request.ConnectionIds?.Contains(Guid.Empty) == true
            || (request.UserId == null
                && (((request.Ids?.Count ?? 0) + (request.ConnectionIds?.Count ?? 0) > 500)
                    || request.Ids?.Any(id => id <= 0) == true)) ||
               request.UserId != null && request.ConnectionIds?.Count > 0)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        // With a UserId, any Ids are ignored and only that user is targeted.
        if (request.UserId != null)
        {
            targetUserIds.Add(request.UserId.Value);
        }
        else if (request.Ids?.Count > 0 || request.ConnectionIds?.Count > 0)
        {
            if (request.Ids?.Count > 0)
            {
                // Duplicates are removed before each lookup, and the set merges owners found
                // through both lists.
                targetUserIds.UnionWith(
                    _connectionRepository.GetConnectionTargets(request.Ids.Distinct().ToArray()).Select(t => t.UserId));
            }
            if (request.ConnectionIds?.Count > 0)
            {
                targetUserIds.UnionWith(
                    _connectionRepository.GetConnectionTargetsByKeys(request.ConnectionIds.Distinct().ToArray()).Select(t => t.UserId));
            }
        }
        else
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var permissionCodes = new HashSet<string>();
        foreach (long userId in targetUserIds)
        {
            // One unknown user makes the whole request invalid.
            if (_userRepository.Get(userId) == null)
            {
                return ResolvedPermissionResult.InvalidRequest();
            }

            permissionCodes.Add(currentUser?.Id == userId
                    ? "profile.sessions.management"
                    : "users.sessions.management");
        }

        // An empty set, for example when none of the ids resolve to a connection, yields NoOp
        // instead of a permission demand.
        return permissionCodes.Count == 0
                ? ResolvedPermissionResult.NoOp()
                : ResolvedPermissionResult.ForPermissions(permissionCodes.ToArray());
    }
}
