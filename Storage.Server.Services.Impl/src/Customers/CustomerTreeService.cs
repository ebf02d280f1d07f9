/*
 * Keeps an in-memory copy of all customers from the repository, arranged as a forest by ParentId,
 * and answers lookups from it. Load builds three maps: every customer by id, the roots, and for
 * each customer reachable from a root the list of its own id plus all descendant ids. Any read
 * through the properties or InvalidateCache reloads under a lock once the five-minute refresh time
 * has passed. The constructor starts a first load in the background; a read before that load sets
 * the refresh time loads synchronously, because the time is still at its default minimum.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Customers;

public sealed class CustomerTreeService : ICustomerTreeService
{
    public CustomerTreeService(ILoggerFactory loggerFactory, ICustomerRepository customerRepository, ISystemClock clock)
    {
        _customerRepository = customerRepository;
        _clock = clock;
        _logger = loggerFactory.CreateLogger<CustomerTreeService>();

        _invalidateCacheInterval = TimeSpan.FromMinutes(5);

        // в фоне подгрузили данные
        Task.Factory.StartNew(Load).ConfigureAwait(false);
    }

    private readonly TimeSpan _invalidateCacheInterval;
    private readonly ILogger _logger;
    private readonly ISystemClock _clock;
    private readonly ICustomerRepository _customerRepository;
    private Dictionary<int, Customer> _customers;
    private Dictionary<int, Customer> _roots;
    private DateTime _lastUpdateTime;
    private DateTime _nextUpdateTime;
    /// <summary>
    /// Maps a customer id to itself and all its descendants' ids; customers whose parent chain
    /// never reaches a root have no entry.
    /// </summary>
    private Dictionary<int, List<int>> _customersTree;
    private readonly object _sync = new();

    /// <summary>
    /// обновляет кэш если вдруг прошло время
    /// </summary>
    private Dictionary<int, Customer> Customers
    {
        // Each read through Customers or CustomersTree may trigger a reload first.
        get
        {
            InvalidateCache();
            return _customers;
        }
    }

    private Dictionary<int, List<int>> CustomersTree
    {
        get
        {
            InvalidateCache();
            return _customersTree;
        }
    }

    private void Load()
    {
        var all = _customerRepository.All().ToList();
        // ToDictionary throws if the repository returns the same id twice.
        var dictionary = all.ToDictionary(x => x.Id);
        var roots = new Dictionary<int, Customer>();

        foreach (var customer in all)
        {
            if (customer.ParentId is null)
            {
                roots.Add(customer.Id, customer);
            }
            else
            {
                if (dictionary.TryGetValue(customer.ParentId.Value, out var parent))
                {
                    parent.Children ??= [];
                    parent.Children.Add(customer);
                }
                else
                {
                    // A customer whose ParentId points at no loaded customer is treated as a root,
                    // and a warning is logged.
                    roots.Add(customer.Id, customer);
                    _logger.LogWarning("Для customer {CustomerId} не найден родительский элемент.", customer.Id);
                }
            }
        }

        var rootsTree = new Dictionary<int, List<int>>(dictionary.Count);
        foreach (var (_, customer) in roots)
        {
            // Example: root 1 with child 2, which has child 3, yields 3→[3] and 2→[2,3] from the
            // recursion and 1→[1,2,3] here.
            rootsTree.Add(customer.Id, FillRecursively(customer, rootsTree));
        }

        // The new maps are assigned only after they are complete, and the next refresh time is set
        // five minutes after this load.
        _roots = roots;
        _customersTree = rootsTree;
        _customers = dictionary;

        _lastUpdateTime = _clock.UtcNow.UtcDateTime;
        _nextUpdateTime = _lastUpdateTime + _invalidateCacheInterval;

    }

    private static List<int> FillRecursively(Customer customer, Dictionary<int, List<int>> rl)
    {
        List<int> q = [customer.Id];
        if (customer.Children != null)
        {
            foreach (var child in customer.Children)
            {
                var id = FillRecursively(child, rl);
                rl.Add(child.Id, id);
                q.AddRange(id);
            }
        }
        return q;
    }


    public void InvalidateCache(bool force = false)
    {
        lock (_sync)
        {
            // Reloads when forced or when the refresh time has passed; the lock lets only one
            // caller reload at a time.
            if (force || _nextUpdateTime < _clock.UtcNow)
            {
                Load();
            }
        }
    }

    /// <inheritdoc />
    public bool ContainsTree(int customerId, int id)
    {
        return CustomersTree.TryGetValue(customerId, out var ids) && ids.Contains(id);
    }

    /// <inheritdoc />
    public Customer GetRoot(int customerId)
    {
        InvalidateCache();
        // Only top-level customers are keys here, so the id of a non-root customer gives null
        // rather than its root.
        return _roots.TryGetValue(customerId, out var root) ? root : null;
    }

    public List<int> GetCustomersTree(int customerId)
    {
        if (CustomersTree.TryGetValue(customerId, out var list))
        {
            // The cached list itself is returned; an unknown id gives a new empty list.
            return list;
        }

        return new(0);
    }

    /// <inheritdoc />
    public bool TryGetTreeValue(int customerId, out List<int> ids)
    {
        return CustomersTree.TryGetValue(customerId, out ids);
    }

    public bool ContainsTreeKey(int customerId)
    {
        return CustomersTree.ContainsKey(customerId);
    }

    /// <inheritdoc />
    public bool TryGetValue(int customerId, out Customer customer)
    {
        return Customers.TryGetValue(customerId, out customer);
    }

    /// <inheritdoc />
    public List<Customer> GetAll()
    {
        return Customers.Values.ToList();
    }
}
