/*
 * Decides whether a user may reach or administer a customer, using the user's own customer id,
 * super-admin status and the customers service.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Common;

internal static class CustomerAccessHelper
{
    public static bool CanAccessCustomer(
        ICustomersService customersService,
        User user,
        int customerId)
    {
        if (user == null)
        {
            return false;
        }

        return user.CustomerId == customerId ||
               user.IsSuperAdmin() ||
               customersService.IsAdmin(user, customerId);
    }

    public static bool IsCustomerAdmin(
        ICustomersService customersService,
        User user,
        int customerId)
    {
        // This is stricter than CanAccessCustomer: a matching CustomerId alone does not make the
        // user an admin.
        return user != null
               && (user.IsSuperAdmin() || customersService.IsAdmin(user, customerId));
    }
}
