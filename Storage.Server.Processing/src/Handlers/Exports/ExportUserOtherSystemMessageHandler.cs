/*
 * Turns a batch of local users into export records and sends them all in one
 * ExportUserDeliveredMessage to a configured RabbitMQ endpoint. It first gathers every customer id
 * used by the users and their roles and loads those customers once into a dictionary. It then
 * loads the exported-user links for all user ids the same way. Each user is then mapped with its
 * contact data, roles, customer, optional link ids, a 96-pixel avatar as Base64 and its manager
 * position. Users missing roles get them from the role repository, which writes them back onto the
 * incoming message items.
 */
using System.Collections.Generic;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Export;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Customers;
using System.Linq;
using System;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;

namespace Storage.Server.Processing.Handlers.Exports
{
    /// <summary>
    /// Обработчик сообщения <see cref="ExportUserOtherSystemMessage"/>.<br/>
    /// Экспортирует пользователей в другую систему.
    /// </summary>
    public sealed class ExportUserOtherSystemMessageHandler : IMessageHandler<ExportUserOtherSystemMessage>
    {
        private readonly ICustomersService _customersService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IAvatarManager _avatarManager;
        /// <summary>
        /// Read from the "publicationEndpoint" settings attribute with "Converted.User.OtherSystem"
        /// as the fallback.
        /// </summary>
        private readonly string _publicationEndpoint;
        private readonly IRoleRepository _roleRepository;
        private readonly ILogger _logger;
        private readonly IUserPositionsRepository _userPositionsRepository;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public ExportUserOtherSystemMessageHandler(
            ISettings settings,
            ICustomersService customersService,
            ISingleRmqBus singleRmqBus,
            IAvatarManager avatarManager,
            ILoggerFactory loggerFactory,
            IUserPositionsRepository userPositionsRepository,
            IExportedDocumentRepository exportedDocumentRepository,
            IRoleRepository roleRepository
        )
        {
            ArgumentNullException.ThrowIfNull(settings);
            _customersService = customersService;
            _singleRmqBus = singleRmqBus;
            _avatarManager = avatarManager;
            _publicationEndpoint = settings.GetAttStrValue("publicationEndpoint", "Converted.User.OtherSystem");
            _logger = loggerFactory.CreateLogger<ExportUserOtherSystemMessageHandler>();
            _userPositionsRepository = userPositionsRepository;
            _exportedDocumentRepository = exportedDocumentRepository;
            _roleRepository = roleRepository;
        }

        /// <inheritdoc />
        public void Handle(ExportUserOtherSystemMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            // Collects the user's own customer id plus the customer id of any role that has one;
            // null role lists are skipped.
            var customerIds = new List<int>();
            foreach (var user in message.Items)
            {
                customerIds.Add(user.CustomerId);
                if (user.Roles != null)
                {
                    foreach (var role in user.Roles)
                    {
                        if (role.CustomerId.HasValue)
                        {
                            customerIds.Add(role.CustomerId.Value);
                        }
                    }
                }
            }

            // Duplicates are removed so each customer is fetched once; for example users in
            // customer 5 with a role in customer 7 give the ids 5 and 7.
            customerIds = customerIds.Distinct().ToList();
            var dictCustomers = new Dictionary<int, Customer>(customerIds.Count);
            foreach (var customerId in customerIds.Distinct())
            {
                var customer = _customersService.GetById(customerId);
                if (customer != null)
                {
                    // Ids the customers service cannot resolve are left out, so later lookups for
                    // them simply find nothing.
                    dictCustomers[customerId] = customer;
                }
            }

            // One repository call for all distinct user ids instead of one per user.
            var exportedUsers = _exportedDocumentRepository.GetUsers(
                message.Items.Select(x => x.Id).Distinct().ToList());
            var dictUsers = new Dictionary<long, ExportedUser>(exportedUsers.Count);
            foreach (var dictUser in exportedUsers)
            {
                // Keyed by ToId, which is matched against the local user id below; if two records
                // share a ToId the later one wins.
                dictUsers[dictUser.ToId] = dictUser;
            }

            // Export records are built in the same order as the message items.
            var exportUsers = new List<ExportUser>(message.Items.Count);
            foreach (var user in message.Items)
            {
                ExportCustomer exportCustomer = null;
                // A user whose customer could not be loaded is exported with a null Customer.
                if (dictCustomers.TryGetValue(user.CustomerId, out var dictCustomer))
                {
                    exportCustomer = MapCustomer(dictCustomer);
                }

                // Roles are loaded only when the message carries none; their customers are looked
                // up only in the dictionary built above, so a role whose customer id was not
                // collected there maps without a Customer.
                if (!user.Roles.FastAny())
                {
                    user.Roles = _roleRepository.GetByUser(new User { Id = user.Id, CustomerId = user.CustomerId }).ToList();
                }
                // A blank contact Json leaves additional as null, which makes SipNumber null.
                var additional = string.IsNullOrWhiteSpace(user.Contact.Json)
                    ? null
                    : JsonConvert.DeserializeObject<Storage.Server.Contracts.Chat.V2.Contacts.ContactAdditional>(user.Contact.Json);

                // Stays null when Roles is null; each role gets its customer from the prefetched
                // dictionary.
                var role = user.Roles?.Select(x => MapRole(x, dictCustomers)).ToList();
                // Email falls back to the contact email when the user has none, and both
                // AdditionalNumber and PhoneNumber take the contact phone number.
                var exportUser = new ExportUser
                {
                    AdditionalNumber = user.Contact.PhoneNumber,
                    Address = user.Contact.Address,
                    BirthDate = user.Contact.BirthDate,
                    Customer = exportCustomer,
                    DateOfCreate = user.DateOfCreate,
                    Email = user.Email ?? user.Contact.Email,
                    ExternalId = user.Contact.ExternalId,
                    FirstName = user.Contact.FirstName,
                    Gender = user.Gender,
                    Id = user.Id,
                    Name = user.Name,
                    Status = user.Status,
                    IsConfirmed = user.Contact.IsConfirmed,
                    Login = user.Login,
                    MiddleName = user.Contact.MiddleName,
                    Surname = user.Contact.Surname,
                    PhoneNumber = user.Contact.PhoneNumber,
                    Roles = role,
                    SipNumber = additional?.TeamNumber
                };
                // FromId of the link becomes Cs2019.UserId and its TenantId is copied alongside.
                if (dictUsers.TryGetValue(user.Id, out var exportedUser))
                {
                    exportUser.Cs2019 = new ExportCustomerCs2019
                    {
                        UserId = exportedUser.FromId,
                        TenantId = exportedUser.TenantId,
                    };
                }
                exportUsers.Add(exportUser);
                // Users without the HasAvatar flag get no avatar lookup; a missing avatar or
                // stream leaves AvatarBase64 unset.
                if (user.HasAvatar)
                {
                    var avatar = _avatarManager.GetAvatar(user.Id, (int)AvatarImageType.Size96);
                    if (avatar?.Stream != null)
                    {
                        using (avatar?.Stream)
                        {
                            // The buffer size comes from the stream length, so the whole image is
                            // read at once and the stream is disposed by the using block
                            // afterwards.
                            var buffer = new byte[avatar.Stream.Length];
                            avatar.Stream.ReadAsync(buffer, 0, buffer.Length).Wait();
                            exportUser.AvatarBase64 = Convert.ToBase64String(buffer);
                        }
                    }
                }

                // Only the first position returned for the user is used.
                var position = _userPositionsRepository.GetByUser(user.Id).FirstOrDefault();
                if (position != null && !string.IsNullOrWhiteSpace(position.Position))
                {
                    // Manager, Position and ManagerId are filled only when the position text is
                    // non-blank and a parent user id exists.
                    if (position.ParentUserId.HasValue)
                    {
                        exportUser.Manager = new ExportManager
                        {
                            Position = position.Position,
                            ManagerId = position.ParentUserId
                        };
                        exportUser.Position = position.Position;
                        exportUser.ManagerId = position.ParentUserId;
                    }
                }

                // One log entry per user, written after that user has been mapped.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Export User {ItemId} {ItemLogin} {ItemEmail} to commands",
                        user.Id, user.Login, user.Email);
                }
            }

            // A single message holds every mapped user; it is sent only after the whole loop
            // finishes.
            _singleRmqBus.Send(
                _publicationEndpoint,
                new ExportUserDeliveredMessage { Items = exportUsers });
        }

        /// <summary>
        /// Copies the role fields and attaches the role's customer when its id is present in the
        /// given dictionary.
        /// </summary>
        private static ExportRole MapRole(Role x, Dictionary<int, Customer> customers)
        {
            var result = new ExportRole
            {
                Id = x.Id,
                Name = x.Name,
                Type = x.Type,
                OwnerId = x.OwnerId,
                ParentId = x.ParentId
            };
            if (x.CustomerId.HasValue)
            {
                if (customers.TryGetValue(x.CustomerId.Value, out var customer))
                {
                    result.Customer = MapCustomer(customer);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the customer fields shared by user and role exports; callers pass only non-null
        /// customers.
        /// </summary>
        private static ExportCustomer MapCustomer(Customer dictCustomer)
        {
            return new ExportCustomer
            {
                Company = dictCustomer.Company,
                Id = dictCustomer.Id,
                ParentId = dictCustomer.ParentId,
                Title = dictCustomer.Title,
                Status = dictCustomer.Status,
            };
        }
    }
}
