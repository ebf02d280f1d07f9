/*
 * Loads every user id, fetches the users in chunks of 100, and groups them by customer id. It then
 * publishes one ExportUsersFromSelfMessage per customer, carrying that customer, its users and its
 * roles.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Dal.Auth;
using Storage.Server.Processing.Handlers.Exports;
using Storage.Server.Services.Customers;

namespace Storage.Server.Processing.Commands;

public sealed class ExportUsersFromSelfCommand : ICommand, IDisposable
{
    private readonly ICustomersService _customersService;
    private readonly IUserRepository _userRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IRoleRepository _roleRepository;

    public ExportUsersFromSelfCommand(ICustomersService customersService, IUserRepository userRepository, ISingleRmqBus singleRmqBus
        , IRoleRepository roleRepository)
    {
        _customersService = customersService;
        _userRepository = userRepository;
        _singleRmqBus = singleRmqBus;
        _roleRepository = roleRepository;
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var ids = _userRepository.GetAll();
        var items = new List<Contracts.Models.User>(ids.Count);
        var chunkedIds = new List<long>();
        const int take = 100;
        var skip = 0;
        // The loop stops on the first chunk shorter than 100. With 250 ids the chunks are 100, 100
        // and 50; with 200 ids they are 100, 100 and then an empty chunk. With no ids, GetByIds is
        // called once with an empty list.
        do
        {
            chunkedIds = ids.Skip(skip).Take(take).ToList();
            items.AddRange(_userRepository.GetByIds(chunkedIds));
            skip+=take;
        } while (chunkedIds.Count == take);
        // GroupBy keeps groups in the order each customer id first appears among the fetched
        // users.
        var groups = items.GroupBy(x => x.CustomerId).ToList();
        foreach (var g in groups)
        {
            var customerId = g.Key;
            // Customer and roles are fetched separately for each group, so each message costs two
            // lookups.
            var customer = this._customersService.GetById(customerId);
            var roles = _roleRepository.GetByCustomer(new List<int>{customerId});
            this._singleRmqBus.Publish(new ExportUsersFromSelfMessage
            {
                Customer = customer,
                Users = g.Select(x => x).ToList(),
                Roles = roles
            });
        }
    }
}
