/*
 * Imports a customer together with its roles and users as new records, giving each a fresh local
 * id. The customer is saved first, so that its new id can be stamped on every role and user. Roles
 * are saved next, and a dictionary maps each incoming role id to its saved role. Users, with their
 * contacts, are saved last, and their role references are then translated through that dictionary
 * into user-role links.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Users;
using Bsa.Msa.Common.Services.MessageHandling;
using System.Globalization;
using System.Linq;
using System;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Processing.Handlers.Exports;

/// <summary>
/// Обработчик сообщения <see cref="ExportUsersFromSelfMessage"/>.<br/>
/// Сохраняет пространство <see cref="Customer"/> вместе с его ролями и пользователями.
/// </summary>
public sealed class ExportUsersFromSelfMessageHandler : IMessageHandler<ExportUsersFromSelfMessage>
{
    private readonly IUserService _userService;
    private readonly ICustomerRepository _customerRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IContactService _contactService;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор.
    /// </summary>
    public ExportUsersFromSelfMessageHandler(IUserService userService, ICustomerRepository customerRepository, IRoleRepository roleRepository, ILoggerFactory loggerFactory, IContactService contactService)
    {
        _userService = userService;
        _customerRepository = customerRepository;
        _roleRepository = roleRepository;
        _contactService = contactService;
        _logger = loggerFactory.CreateLogger<ExportUsersFromSelfMessageHandler>();

    }

    /// <inheritdoc />
    public void Handle(ExportUsersFromSelfMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var customer = message.Customer;
        if (customer == null)
        {
            return;
        }

        // Resetting the id makes the repository add the customer as a new record; the returned
        // instance supplies the id used below.
        customer.Id = 0;
        customer = _customerRepository.Add(customer);
        // Key is the role id as it arrived in the message, value is the saved role carrying the
        // new id.
        var dictRolesIdsExternalIds = new Dictionary<long, Role>();
        if (_logger.IsEnabled(LogLevel.Information))
        {
            // Reads Roles.Count and Users.Count, so both lists must be non-null here.
            _logger.LogInformation("Start export customer {CustomerId}; {RolesCount};{UsersCount}", customer.Id, message.Roles.Count, message.Users.Count);
        }
        foreach (var item in message.Roles)
        {
            var externalId = item.Id;
            item.Id = 0;
            item.CustomerId = customer.Id;
            if (string.IsNullOrEmpty(item.ExternalId))
            {
                // The incoming id is kept as ExternalId when none is set; for example a role
                // arriving with id 42 is saved with ExternalId "42".
                item.ExternalId = externalId.ToString(CultureInfo.InvariantCulture);
            }
            var role = _roleRepository.Save(item);
            // A duplicate incoming id overwrites the earlier entry, so user links point at the
            // last role saved under that id.
            dictRolesIdsExternalIds[externalId] = role;
        }

        foreach (var item in message.Users)
        {
            item.Id = 0;
            item.CustomerId = customer.Id;
            item.Contact.Id = 0;
            item.ContactId = 0;
            // The contact is saved before the user, so the user's ContactId can be taken from
            // Contact.Id afterwards.
            _contactService.Save(new List<Contact> { item.Contact });
            item.ContactId = item.Contact.Id;
            // item.Id is read after this save to build the user-role links.
            _userService.Save(item);
            foreach (var role in item.Roles)
            {
                // User roles still hold incoming ids; ids not among the message's roles are
                // skipped and get no link.
                if (dictRolesIdsExternalIds.TryGetValue(role.Id, out var newRole))
                {
                    _roleRepository.AddUserRole(item.Id, newRole.Id);
                }
            }
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("End export customer {CustomerId}", customer.Id);
        }
    }
}
