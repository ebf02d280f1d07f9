/*
 * Decides which permission guards e-mail confirmation for a batch of target users. The userIds
 * argument is parsed, the users are loaded, and every distinct id must be found. A request naming
 * only the caller returns NoOp. Otherwise the caller must have customer-scope access to each
 * target's customer, and "users.approve_mail" is then required. Malformed or unknown ids return
 * InvalidRequest before any access check is made.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for e-mail confirmation endpoints.
/// </summary>
public sealed class EmailConfirmPermissionResolver(
    ICustomerScopeAccessService customerScopeAccessService,
    IUserRepository userRepository,
    IUserService userService) : IResolvedPermissionResolver
{
    private readonly ICustomerScopeAccessService _customerScopeAccessService = customerScopeAccessService;
    private readonly IUserRepository _userRepository = userRepository;
    private readonly IUserService _userService = userService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // The empty check matters. With an empty list, IsAllUsersFound compares 0 with 0 and
        // passes, and All over no ids is true. An empty request would otherwise reach NoOp.
        if (!TryGetUserIds(context, out var userIds) || userIds.Count == 0)
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var users = _userService.GetByIds(userIds, false);
        // A target that was not found makes the whole request invalid, not forbidden.
        if (!IsAllUsersFound(userIds, users))
        {
            return ResolvedPermissionResult.InvalidRequest();
        }

        var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);
        // This holds only when every id equals the caller's id, for example [5, 5] for user 5.
        // When currentUser is null, each long compared with a null long? is false, so an anonymous
        // caller never gets NoOp here.
        if (userIds.All(x => x == currentUser?.Id))
        {
            return ResolvedPermissionResult.NoOp();
        }

        // A single target in a customer the caller cannot access forbids the whole batch. A null
        // current user is rejected here without calling HasAccess.
        if (currentUser is null || users.Any(x => !_customerScopeAccessService.HasAccess(currentUser, x.CustomerId)))
        {
            return ResolvedPermissionResult.Forbidden();
        }

        return ResolvedPermissionResult.ForPermissions("users.approve_mail");
    }

    /// <summary>
    /// Парсит `userIds` из аргументов экшена без обращения к БД.
    /// </summary>
    /// <param name="context">Контекст действия.</param>
    /// <param name="userIds">Результирующий список целевых ID.</param>
    /// <returns>`true`, если аргумент найден и валидно распарсен.</returns>
    private static bool TryGetUserIds(ActionExecutingContext context, out List<long> userIds)
    {
        // The lookup is keyed by the action parameter name, so the endpoint parameter must be
        // named exactly userIds.
        if (!context.ActionArguments.TryGetValue("userIds", out var userIdsObj))
        {
            userIds = new List<long>(0);
            return false;
        }

        // Only long[] and List<long> are accepted. Any other shape, such as int[] or another
        // IEnumerable<long>, falls to default and counts as missing. A matched List is handed back
        // as the same instance.
        switch (userIdsObj)
        {
            case long[] array:
                userIds = array.ToList();
                return true;
            case List<long> list:
                userIds = list;
                return true;
            default:
                userIds = new List<long>(0);
                return false;
        }
    }

    /// <summary>
    /// Проверяет, что для всех ID найден ровно 1 пользователь.
    /// </summary>
    /// <param name="userIds">Список ID.</param>
    /// <param name="users">Список найденных пользователей.</param>
    /// <returns>`true`, если найдены все уникальные ID.</returns>
    private static bool IsAllUsersFound(List<long> userIds, List<Storage.Server.Contracts.Models.User> users)
    {
        // A null result from GetByIds is treated as "not all found" rather than throwing.
        if (users == null)
        {
            return false;
        }

        // Duplicates are collapsed on both sides, so [3, 3, 7] matches users 3 and 7. The equal
        // counts plus Contains require the found ids to be exactly the requested set.
        var requestedIds = userIds.Distinct().ToList();
        var foundUserIds = users
            .Select(x => x.Id)
            .Distinct()
            .ToList();

        return requestedIds.Count == foundUserIds.Count && requestedIds.All(foundUserIds.Contains);
    }
}
