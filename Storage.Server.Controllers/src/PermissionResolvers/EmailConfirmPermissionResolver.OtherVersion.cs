/*
 * Decides what permission is needed to confirm the email of the users listed in the userIds action
 * argument. Resolve reads the ids and loads those users, and rejects the request as invalid unless
 * every id maps to a loaded user. When every id is the caller's own, no permission is added.
 * Otherwise the caller needs users.approve_mail, and is forbidden outright if there is no current
 * user or any listed user belongs to a customer outside the caller's scope.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;

namespace Storage.Server.Controllers.PermissionResolvers;

public sealed class EmailConfirmPermissionResolver : IResolvedPermissionResolver
{
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly IUserRepository _userRepository;
    private readonly IUserService _userService;

    public EmailConfirmPermissionResolver(
        ICustomerScopeAccessService customerScopeAccessService,
        IUserRepository userRepository,
        IUserService userService)
    {
        _customerScopeAccessService = customerScopeAccessService;
        _userRepository = userRepository;
        _userService = userService;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // A missing argument, an unsupported argument type and an empty list all count as invalid
        // input.
        if (!TryGetUserIds(context, out var userIds) || userIds.Count == 0)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        // The false argument is passed through unchanged; its meaning is defined by IUserService.
        var users = _userService.GetByIds(userIds, false);
        if (!IsAllUsersFound(userIds, users))
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);
        // Example: ids [5, 5] with current user 5 give NoOp, while [5, 6] continue to the scope
        // check. With no current user, currentUser?.Id is null and matches no id, so the request
        // falls through to the forbidden check below.
        if (userIds.All(x => x == currentUser?.Id))
        {
            return ResolvedPermissionResult.NoOp();
        }

        // Scope is checked for each loaded user, so a single user from an inaccessible customer
        // forbids the whole batch.
        var hasForbiddenScope = currentUser == null || users.Any(x => !_customerScopeAccessService.HasAccess(currentUser, x.CustomerId));
        return hasForbiddenScope
            ? ResolvedPermissionResult.Forbidden()
            : ResolvedPermissionResult.ForPermissions("users.approve_mail");
    }

    /// <summary>
    /// Accepts the argument as long[] or List&lt;long&gt;. An array is copied into a new list, and
    /// a list is returned as the same instance.
    /// </summary>
    private static bool TryGetUserIds(ActionExecutingContext context, out List<long> userIds)
    {
        if (!context.ActionArguments.TryGetValue("userIds", out var rawUserIds))
        {
            userIds = new List<long>(0);
            return false;
        }

        switch (rawUserIds)
        {
            case long[] values:
                userIds = values.ToList();
                return true;
            case List<long> values:
                userIds = values;
                return true;
            default:
                userIds = new List<long>(0);
                return false;
        }
    }

    /// <summary>
    /// Compares distinct id sets, so repeated ids do not cause a mismatch. Example: requested [1,
    /// 1, 2] with loaded users 1 and 2 gives two ids on each side, and the check passes. A null
    /// user list fails.
    /// </summary>
    private static bool IsAllUsersFound(List<long> userIds, List<User> users)
    {
        if (users == null)
        {
            return false;
        }

        var expectedUserIds = userIds.Distinct().ToList();
        var foundUserIds = users.Select(x => x.Id).Distinct().ToList();
        return expectedUserIds.Count == foundUserIds.Count
            && expectedUserIds.All(foundUserIds.Contains);
    }

}
