/*
 * Contract for managing which users and roles can use each module: listing them with an optional
 * customer id, granting or deleting access for collections of ids, and listing the modules a given
 * user can access.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth;

public interface IModuleAccessService
{
    IEnumerable<User> GetUsers(Modules module, long? customerId);
    IEnumerable<Role> GetRoles(Modules module, long? customerId);
    IEnumerable<User> AddUsersAccess(Modules module, ICollection<long> ids, User user);
    IEnumerable<Role> AddRolesAccess(Modules module, ICollection<long> ids, User user);
    /// <summary>
    /// Overload that grants the same roles access to several modules in one call.
    /// </summary>
    IEnumerable<Role> AddRolesAccess(ICollection<Modules> modules, ICollection<long> ids, User user);
    void DeleteUsersAccess(Modules module, ICollection<long> ids);
    void DeleteRolesAccess(Modules module, ICollection<long> ids);
    IEnumerable<Modules> GetUserAccess(long userId);
    IEnumerable<Modules> GetUserAccess(User user);
}
