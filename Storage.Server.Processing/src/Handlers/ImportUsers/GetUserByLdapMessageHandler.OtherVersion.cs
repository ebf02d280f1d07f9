/*
 * Runs one LDAP sync for a customer. It first creates or renames roles that match LDAP groups by
 * external id. It then lists user uids from LDAP and publishes one import message per uid. It
 * records when the export started. Group-member import messages are published for incremental runs
 * or when the login mapping is "uid". Unless a setting turns it off, native active users missing
 * from LDAP are blocked, and after an incremental run any LDAP uids with no matching user are
 * queued for import. Whether active users existed is checked before any import is queued, and that
 * check decides whether blocking may run at all on a full export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class GetUserByLdapMessageHandler : IMessageHandler<GetUserByLdapMessage>
{
    private readonly ILdapProviderAuthService _ldapProviderAuthService;
    private readonly ILogger _logger;
    private readonly IBusManager _bus;
    private readonly IRoleRepository _roleRepository;
    private readonly IRoleService _roleService;
    private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;
    private readonly IUserService _userService;
    /// <summary>
    /// This is read from the "donNotCallLock" handler setting in the constructor. When true, the
    /// blocking step is skipped entirely.
    /// </summary>
    private readonly bool _donNotCallLock = false;

    public GetUserByLdapMessageHandler(ISettings settings,
        ILoggerFactory loggerFactory, ISingleRmqBus bus, IRoleRepository roleRepository,
        IRoleService roleService, ILdapProviderAuthService ldapProviderAuthService,
        ILdapSyncScheduleRepository ldapSyncScheduleRepository, IUserService userService)
    {
        _logger = loggerFactory.CreateLogger<GetUserByLdapMessageHandler>();
        _bus = bus;
        _roleRepository = roleRepository;
        _roleService = roleService;
        _ldapProviderAuthService = ldapProviderAuthService;
        _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
        _userService = userService;
        _donNotCallLock = MessageHandlerSettingsHelper.GetAttBoolValue(settings, "donNotCallLock");
    }

    public void Handle(GetUserByLdapMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start export ldap roles customerId:{CustomerId}",
                message.Customer.Id);
        }

        // A one-row query is enough to test for any active native user. Because it runs before any
        // imports are published, the first full sync of a customer with no active users never
        // blocks anyone.
        var anyUsers = _userService.Get(new UserListConditions()
        {
            Type = UserType.Native,
            Offset = 0,
            Count = 1,
            CustomerIds =
            [
                message.Customer.Id
            ],
            Statuses =
            [
                Contracts.Models.UserStatus.Active
            ]
        }).FastAny();

        // Any failure in the sync is logged here and not rethrown, so the message is treated as
        // handled.
        try
        {
            List<AdminAddRoleToUser>? addRolesToUser = null;
            // If GetAllRoles throws, addRolesToUser stays null. User export still runs, but no
            // group-member messages are sent.
            try
            {
                addRolesToUser = _ldapProviderAuthService.GetAllRoles(message.Settings, false, message.Customer.Id);
                for (var index = 0; index < addRolesToUser.Count; index++)
                {
                    var adminAddRoleToUser = addRolesToUser[index];
                    // Roles are matched by LDAP uid. A missing role is created as a permanent role
                    // with LDAP origin, a renamed one is updated, and an unchanged one is left
                    // alone.
                    var roleModel = _roleRepository.GetByExternalId(adminAddRoleToUser.Uid);
                    if (roleModel == null)
                    {
                        roleModel = new Contracts.Models.Role
                        {
                            CustomerId = message.Customer.Id,
                            ExternalId = adminAddRoleToUser.Uid,
                            Name = adminAddRoleToUser.Name,
                            Type = Contracts.Models.RoleType.Permanent,
                            Origin = Contracts.ItemOrigin.Ldap
                        };
                        _roleService.Add(roleModel);
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Add Role uid:{RUid};{RName}", adminAddRoleToUser.Uid,
                                adminAddRoleToUser.Name);
                        }
                    }
                    else if (roleModel.Name != adminAddRoleToUser.Name)
                    {
                        roleModel.Name = adminAddRoleToUser.Name;
                        _roleService.Update(roleModel);
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Update Role uid:{RUid};{RName}", adminAddRoleToUser.Uid,
                                adminAddRoleToUser.Name);
                        }
                    }

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Role export uid:{RUid};{RName}", adminAddRoleToUser.Uid,
                       adminAddRoleToUser.Name);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception,
                    "Get groups by Ldap error for CustomerId:{CustomerId} Server:{SettingsServer}. {ExMessage}",
                    message.Customer.Id, message.Settings.Server, exception.Message);
            }

            // The time is taken before LDAP is queried for users, so the LastDate stored below is
            // not later than the start of this export.
            var exportStart = DateTime.UtcNow;
            var totalUsers = new List<string>();
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start export ldap customerId:{CustomerId}",
                    message.Customer.Id);
            }

            // The callback may run several times, once per list of uids. Each uid gets its own
            // import message, and totalUsers collects every uid seen. The list is passed to the
            // ban step.
            _ldapProviderAuthService.GetAllUIds(message.Settings, users =>
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Send message to save exported ldap customerId:{CustomerId}; count: {UsersCount}",
                        message.Customer.Id, users.Count);
                }

                if (users.FastAny())
                {
                    foreach (var user in users)
                    {
                        _bus.Publish(new ImportSigleUserMessage
                        {
                            UIds = new List<string> { user },
                            Settings = message.Settings,
                            CustomerId = message.Customer.Id
                        });
                    }

                    totalUsers.AddRange(users);
                }
            }, 50, message.ChangeDate);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Ldap sync CustomerId: {CustomerId} DN: {SettingsDn} Filter: {SettingsUserFilter} Get users from AD: {TotalUsersCount}",
                    message.Customer.Id, message.Settings.DN, message.Settings.UserFilter, totalUsers.Count);
            }

            if (message.Customer != null)
            {
                _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule
                {
                    CustomerId = message.Customer.Id,
                    LastDate = exportStart
                });
            }

            // Group-member imports need the role list, so they are sent only when role loading
            // produced a list. They are sent for incremental runs, and for full runs only when the
            // login is mapped to "uid" (compared in lower case).
            if ((message.ChangeDate != null && addRolesToUser != null)
                || (message.Settings.Mapping.Login.ToLowerInvariantLocal() == "uid" && addRolesToUser != null))
            {
                foreach (var addRoleToUser in addRolesToUser)
                {
                    _bus.Publish(new ImportGroupMembersMessage
                    {
                        Role = addRoleToUser,
                        Settings = message.Settings
                    });
                }
            }

            if (!_donNotCallLock)
            {
                // On a full export, blocking runs only if active users already existed. On an
                // incremental export, it always runs.
                if (message.ChangeDate != null || anyUsers)
                {
                    BanNotSyncedUsers(message, totalUsers);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Get user by Ldap error for Server:{SettingsServer}. {ExMessage}",
                message.Settings.Server, e.Message);
        }
    }

    /// <summary>
    /// Blocks active native users of the customer that LDAP no longer lists. For incremental runs,
    /// it also queues imports for LDAP uids that have no user yet.
    /// </summary>
    private void BanNotSyncedUsers(GetUserByLdapMessage message, List<string> totalUsers)
    {
        var adGroupUsers = totalUsers;
        // An incremental export lists only changed uids, so the full list is fetched again with no
        // change date. adGroupUsers keeps the uids already published by Handle.
        if (message.ChangeDate != null) //need get all for incremental export
        {
            totalUsers = [];
            _ldapProviderAuthService.GetAllUIds(message.Settings, users =>
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Get ldap users for find old.  CustomerId :{CustomerId}; count: {UsersCount}",
                        message.Customer.Id,
                        users.Count);
                }

                if (users.FastAny())
                {
                    totalUsers.AddRange(users);
                }
            }, 50, null);
        }

        // The loop pages through users 1000 at a time and reloads each page with GetByIds. It
        // stops when a reloaded page holds fewer than 1000 users: 2500 users take pages of 1000,
        // 1000 and 500, and exactly 2000 take a third, empty query.
        var offset = 0;
        var take = 1000;
        var userModels = new List<Contracts.Models.User>();

        List<Contracts.Models.User> users;
        do
        {
            users = _userService.Get(new UserListConditions
            {
                Type = UserType.Native,
                Offset = offset,
                Count = take,
                CustomerIds =
                [
                    message.Customer.Id
                ],
                Statuses = new List<Contracts.Models.UserStatus>
                {
                    Contracts.Models.UserStatus.Active
                }
            }).ToList();
            users = _userService.GetByIds(users.Select(x => x.Id).ToList(), false);
            userModels.AddRange(users);
            offset += take;
        } while (users.Count == take);

        // The dictionary serves as a lookup set. The indexer assignment lets duplicate uids from
        // LDAP overwrite each other instead of throwing as Add would.
        var totalUsersSetDir = new Dictionary<string, string>(totalUsers.Count);
        foreach (var uid in totalUsers)
        {
            totalUsersSetDir[uid] = uid;
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "BanNotSyncedUsers process. CustomerId: {CustomerId} Total users from AD: {TotalUsersCount}  Total users from DB: {Count}",
                message.Customer.Id, totalUsers.Count, userModels.Count);
        }

        foreach (var user in userModels)
        {
            // A user is kept if LDAP lists either their contact external id or their non-empty
            // login. Only a user matched by neither is blocked.
            if (!totalUsersSetDir.ContainsKey(user.Contact.ExternalId))
            {
                if (string.IsNullOrEmpty(user.Contact.Login) || !totalUsersSetDir.ContainsKey(user.Contact.Login))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(
                            "BanNotSyncedUser for CustomerId: {CustomerId} userId:{UserId};Login:{UserLogin} ExternalId:{ContactExternalId}",
                            message.Customer.Id, user.Id,
                            user.Login, user.Contact.ExternalId);
                    }

                    _userService.ChangeStatus(user.Id, Contracts.Models.UserStatus.Blocked);
                }
            }
        }

        // On a full export, totalUsers and adGroupUsers are the same list, so this is empty. On an
        // incremental run, it holds the uids from the full list that match no user's external id
        // and were not already published in this run.
        var notFound = totalUsers.Except(userModels.Select(x => x.Contact.ExternalId)).Except(adGroupUsers).ToList();
        foreach (var user in notFound)
        {
            _bus.Publish(new ImportSigleUserMessage
            {
                UIds = new List<string> { user },
                Settings = message.Settings,
                CustomerId = message.Customer.Id
            });
        }
    }
}
