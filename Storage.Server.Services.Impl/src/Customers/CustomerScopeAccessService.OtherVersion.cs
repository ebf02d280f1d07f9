/*
 * Decides which customers a user may reach by combining permission roles that carry the
 * AllCustomers flag with the customer tree. HasGlobalAccess loads the user's distinct permission
 * roles and checks that flag. HasAccess and GetAccessibleCustomerIds call it first, then fall back
 * to the user's own customer and its tree. An empty list from GetAccessibleCustomerIds means no
 * restriction, so callers must not read it as no access.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Services.Customers;

namespace Storage.Server.Services.Impl.Customers
{
    public sealed class CustomerScopeAccessService : ICustomerScopeAccessService
    {
        private readonly ICustomerTreeService _customerTreeService;
        private readonly IPermissionRoleRepository _permissionRoleRepository;

        public CustomerScopeAccessService(
            ICustomerTreeService customerTreeService,
            IPermissionRoleRepository permissionRoleRepository)
        {
            _customerTreeService = customerTreeService;
            _permissionRoleRepository = permissionRoleRepository;
        }

        public bool HasGlobalAccess(User? user)
        {
            if (user is null)
            {
                return false;
            }

            // Roles without a PermissionRoleId are skipped and duplicate ids removed, and a null
            // Roles collection becomes an empty list.
            var permissionRoleIds = user.Roles?
                .Where(x => x.PermissionRoleId.HasValue)
                .Select(x => x.PermissionRoleId!.Value)
                .Distinct()
                .ToList() ?? [];
            // Returning here avoids a repository lookup when no role ids remain.
            if (permissionRoleIds.Count == 0)
            {
                return false;
            }

            PermissionRoleType globalScopeType = PermissionRoleType.AllCustomers;
            // The mask test needs every AllCustomers bit set, so a role typed AllCustomers
            // combined with other flags also grants global access.
            return _permissionRoleRepository.GetByIds(permissionRoleIds).Any(
                x => (x.Type & globalScopeType) == globalScopeType);
        }

        public bool HasAccess(User? user, int customerId)
        {
            if (user is null)
            {
                return false;
            }

            // This check runs before the cheaper own-customer comparison, so every call queries
            // roles.
            if (HasGlobalAccess(user))
            {
                return true;
            }

            if (user.CustomerId == customerId)
            {
                return true;
            }

            // Any other customer is reachable only if the tree service places it within the user's
            // customer tree.
            return _customerTreeService.ContainsTree(user.CustomerId, customerId);
        }

        public List<int> GetAccessibleCustomerIds(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (HasGlobalAccess(user))
            {
                // An empty result marks global access, meaning every customer is allowed.
                return [];
            }

            return GetCustomerTreeIds(user.CustomerId);
        }

        private List<int> GetCustomerTreeIds(int customerId)
        {
            if (!_customerTreeService.TryGetTreeValue(customerId, out var customerIds))
            {
                // With no tree entry, the user is limited to their own customer.
                return [customerId];
            }

            // Appending and deduplicating ensures the customer's own id appears exactly once, e.g.
            // tree [5, 7] for customer 3 gives [5, 7, 3].
            return customerIds!
                .Append(customerId)
                .Distinct()
                .ToList();
        }
    }
}
