/*
 * Buffers users and customers passed in by callers and publishes them through the RabbitMQ service
 * on a background task. Each Send call appends to its pending list under _sync, then starts a new
 * Sync task under _syncTask and stores it in _task. Sync first reads the cached settings. If team
 * settings are not enabled, it returns before touching either list, so the items stay buffered for
 * a later run. Otherwise it drains customers and then users, copying and clearing each list under
 * the lock, and publishes each non-empty batch as one message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings;

namespace Storage.Server.Services.ExportUsers;

public sealed class ExportUserOtherSystemService : IExportUserOtherSystemService
{
    /// <summary>
    /// _sync guards the two pending lists; _syncTask guards only the _task field.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _syncTask = new();
    private Task _task;
    private readonly IRabbitMqService _mqService;
    private List<Customer> _customers = new();
    private List<User> _users = new();
    private readonly ICommonSettingsService _commonSettingsService;

    public ExportUserOtherSystemService(IRabbitMqService mqService, ICommonSettingsService commonSettingsService)
    {
        _mqService = mqService;
        _commonSettingsService = commonSettingsService;
    }

    /// <summary>
    /// A new Sync run starts on every call, even when earlier runs are still pending; a later run
    /// simply finds empty lists and publishes nothing.
    /// </summary>
    public void SendUsers(IEnumerable<User> users)
    {
        lock (_sync)
        {
            _users.AddRange(users);
        }

        lock (_syncTask)
        {
            // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values,
            // from flowing into the background task.
            using (ExecutionContext.SuppressFlow())
            {
                _task = Task.Factory.StartNew(Sync, CancellationToken.None, TaskCreationOptions.None,
                    TaskScheduler.Default);
            }

        }
    }

    private void Sync()
    {
        var customerSettings = _commonSettingsService.GetCacheSettings();
        // Null settings or null TeamSettings count as disabled, the same as IsEnabled being false.
        if (customerSettings?.TeamSettings?.IsEnabled != true)
        {
            return;
        }

        List<Customer> customers;

        lock (_sync)
        {
            customers = new List<Customer>();
            if (_customers.FastAny())
            {
                // The copy and the clear happen under one lock, so an item added concurrently ends
                // up either in this batch or in the list for a later run.
                customers = _customers.ToList();
                _customers.Clear();
            }
        }

        if (customers.FastAny())
        {
            // Within one run, customers are published before users, and each non-empty list goes
            // out as one message.
            _mqService.Publish(new ExportCustomerOtherSystemMessage
            {
                Customers = customers.ToList()
            });
        }

        List<User> users;

        lock (_sync)
        {
            users = new List<User>();
            if (_users.FastAny())
            {
                users = _users.ToList();
                _users.Clear();
            }
        }

        if (users.FastAny())
        {
            _mqService.Publish(new ExportUserOtherSystemMessage
            {
                Items = users.ToList()
            });
        }

        lock (_syncTask)
        {
            _task = null;
        }
    }

    /// <summary>
    /// Uses the same pattern as SendUsers, and the Sync run it starts also drains any users that
    /// are pending.
    /// </summary>
    public void SendCustomers(IEnumerable<Customer> customers)
    {
        lock (_sync)
        {
            _customers.AddRange(customers);
        }

        lock (_syncTask)
        {
            using (ExecutionContext.SuppressFlow())
            {
                _task = Task.Factory.StartNew(Sync, CancellationToken.None, TaskCreationOptions.None,
                    TaskScheduler.Default);
            }
        }
    }
}
