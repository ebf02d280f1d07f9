/*
 * Defines the contract for customer operations: single and filtered lookups with count and offset
 * paging, tree and child listings, user counts, access and admin checks by user or role set, and
 * creation, update, deletion and owner changes. Several queries also hand back a total or an id
 * set through out parameters, so a caller gets both from one call.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Customers.Entities;
using System.Collections.Generic;

namespace Storage.Server.Services.Customers
{
    public interface ICustomersService
    {
        ICollection<CounterContainer<int>> GetUserCountByCustomer(ICollection<int> customerIds);
        List<Contracts.Models.Customer> GetAll();
        CustomerInfoModel AddNew(CustomerInfoModel customer, User currentUser, bool isPack = true);
        List<EmailServer> GetServer(int customerId);

        List<int> GetAvailableCustomers(User user);

        List<Role> GetAvailableRoles(User user, GetAvailableRolesRequest request);

        /// <summary>
        /// The out totalCount lets a caller fetch one page with count and offset while still
        /// learning the overall number of matches.
        /// </summary>
        IEnumerable<Contracts.Models.Customer> GetAllTree(int customerId, int count, int offset, string query, out int totalCount);
        IEnumerable<Contracts.Models.Customer> GetByFilters(ICollection<int> customerIds, int count, int offset, string query, int? forceCustomerId = null);
        IEnumerable<Contracts.Models.Customer> GetByFilters(GetCustomerListRequest request, out int count);
        int GetCount(ICollection<int> customerIds, string query);
        Contracts.Models.Customer GetById(int id);
        Contracts.Models.Customer GetByAlias(string alias);
        List<Contracts.Models.Customer> GetByName(string name, long? parentId);
        List<Contracts.Models.Customer> GetAllChildren(int customerId);
        bool Delete(Contracts.Models.Customer customer);
        /// <summary>
        /// As with AddNew, isPack is true whenever a caller leaves it out.
        /// </summary>
        Contracts.Models.Customer Add(Contracts.Models.Customer customer, bool isPack = true);        
        bool HasAccess(Contracts.Models.User user, long toUserId);
        bool HasAccessUserGet(Contracts.Models.User user);
        bool HasAccessUserDelete(Contracts.Models.User user, long userId);
        bool Update(Contracts.Models.Customer customer);
        bool IsExists(string company);
        IEnumerable<int> SuccessCustomers(ICollection<Contracts.Models.Role> roles);
        IEnumerable<int> AuditCustomers(User user);
        CounterContainer UserCountByCustomer(int customerId);
        bool IsAdmin(ICollection<Contracts.Models.Role> roles, int customerId);
        /// <summary>
        /// Of the two IsAdmin overloads that take a role set, an int argument binds to the int
        /// version, while a null or int? argument binds to this one.
        /// </summary>
        bool IsAdmin(ICollection<Contracts.Models.Role> roles, int? customerId);
        bool IsAdmin(Contracts.Models.User current, out ICollection<int> customers);
        bool IsAdmin(Contracts.Models.User user, int? customerId);
        IEnumerable<CustomerModel> TreeList(User user, string query);

        Contracts.Models.Customer GetRootCustomer(int customerId);

        bool HasSuccessCustomers(User user, out ICollection<int> customerIds);

        /// <summary>
        /// Because ownerId is nullable, a caller can pass null as the owner.
        /// </summary>
        void ChangeOwner(int customerId, long? ownerId);
    }
}
