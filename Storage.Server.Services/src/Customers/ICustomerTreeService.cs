/*
 * Contract for the customer hierarchy: subtree ids per customer, key and membership tests, and
 * root lookup. It also offers a customer list and cache invalidation.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Customers;

public interface ICustomerTreeService
{
    List<int> GetCustomersTree(int customerId);
    bool TryGetTreeValue(int customerId, out List<int> ids);
    bool ContainsTreeKey(int customerId);
    bool TryGetValue(int customerId, out Customer customer);
    List<Customer> GetAll();
    /// <summary>
    /// force defaults to false.
    /// </summary>
    void InvalidateCache(bool force = false);
    bool ContainsTree(int customerId, int id);
    Customer GetRoot(int customerId);
}
