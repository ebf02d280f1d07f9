/*
 * Decides whether a user may perform a module action by collecting the prohibiting policies that
 * apply to that user and handing them to the checker registered for the request's module. Policies
 * are read for the user's customer and filtered by role and user membership, with an optional
 * inversion. They are then mapped to the plain policy model and stored on the request, which the
 * module checker reads, and a denial surfaces as an exception from that checker.
 */
#region using

using Autofac.Features.Indexed;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Services;

#endregion

namespace Storage.Server.Services.Impl.ProhibitingPolicies;

/// <summary>
/// Модуль доступа к политикам запрета
/// </summary>
public sealed class ProhibitingPolicyCheckAccessService : IProhibitingPolicyCheckAccessService
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ProhibitingPolicyCheckAccessService(
        IProhibitingPoliciesService prohibitingPoliciesService,
        IIndex<Modules, IProhibitingPolicyModuleCheckAccessService> checkers
    )
    {
        _prohibitingPoliciesService = prohibitingPoliciesService;
        _checkers = checkers;
    }

    #region fields

    private readonly IProhibitingPoliciesService _prohibitingPoliciesService;
    private readonly IIndex<Modules, IProhibitingPolicyModuleCheckAccessService> _checkers;
    #endregion

    #region private methods
    private IProhibitingPolicyModuleCheckAccessService GetValidator(Modules module)
    {
        // A module with no registered checker throws NotImplementedException, so any module that
        // can appear in a request needs a keyed registration.
        return _checkers.TryGetValue(module, out IProhibitingPolicyModuleCheckAccessService? value) ? value : throw new NotImplementedException($"No validator implemented for module: {module}");
    }
    #endregion

    #region public methods
    /// <inheritdoc />
    public void CheckAccessAction(CheckAccessActionRequest request)
    {
        // Role ids go into a set so that each policy's role members can be matched by set lookup.
        var userRoleIds = request
            .User
            .Roles
            .Select(role => role.Id)
            .ToHashSet();

        // 3. Политики действуют только для пользователей своего заказчика
        var policies = _prohibitingPoliciesService.GetPoliciesByCustomerIdWithMembers((long)request.User.CustomerId)
                                                  .Where(policy => IsPolicyAppliedToUser(policy, request.User.Id, userRoleIds))
                                                  .ToList();

        // 4. Map to standard ProhibitingPolicy
        request.ProhibitingPolicies = policies.Select(ProhibitingPolicyWithMembers.Map)
                                              .ToList();

        // The policies must be placed on the request before this call, since the module checker
        // reads them from there.
        GetValidator(request.Module).CheckAccessModuleActionRule(request);
    }

    /// <summary>
    /// A user matches through any of their roles or directly by id, and a set
    /// ExcludeForSelectedMembers flag inverts the result. For example, a user with roles {2, 5}
    /// matches a policy listing role 5. If that policy excludes selected members, it no longer
    /// applies to that user and applies instead to users in neither list. A missing role or user
    /// list counts as no match.
    /// </summary>
    private static bool IsPolicyAppliedToUser(ProhibitingPolicyWithMembers policy, long userId, HashSet<long> userRoleIds)
    {
        // Условие запрета распространяется на роль
        var isUserInRoleMembers = policy.Roles?.Any(member => userRoleIds.Contains(member.EntityId)) ?? false;

        // Условие запрета распространяется на пользователя
        var isUserInUserMembers = policy.Users?.Any(member => member.EntityId == userId) ?? false;

        // Объединяем условия - пользователь попадает под политику, если он в ролях ИЛИ в пользователях
        var isUserInMembers = isUserInRoleMembers || isUserInUserMembers;

        // Инвертируем результат если установлен флаг "Исключить для выбранных участников"
        if (policy.ExcludeForSelectedMembers == true)
        {
            return !isUserInMembers;
        }

        return isUserInMembers;
    }
    #endregion
}
