/*
 * Synchronises one customer's users and groups from an LDAP directory. Handle reads groups, then
 * user ids, and publishes one import message per user and one group-member message per role. It
 * stores the sync date and can then block active database users that the directory no longer
 * returns. When the message has a TaskId, every stage, counter and per-object result is written to
 * the task repositories. Counters and result rows are collected in local collections that Handle
 * passes to the role helpers. Blocking and publishing missing users happen in BanNotSyncedUsers,
 * which runs last.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.Impl.LDap;
using Storage.Server.Services.Messages;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Users;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class GetUserByLdapMessageHandler : IMessageHandler<GetUserByLdapMessage>
{
    private readonly ILdapProviderAuthService _ldapProviderAuthService;
    private ILogger _logger;
    private readonly IBusManager _bus;
    private readonly IRoleRepository _roleRepository;
    private readonly IRoleService _roleService;
    private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;
    private readonly IUserService _userService;
    private readonly Contracts.UserTasks.ITaskRepository _taskRepository;
    private readonly ILdapSyncResultRepository _resultRepository;
    /// <summary>
    /// When true, the blocking stage is skipped for every message, whatever the ChangeDate or
    /// first-load state; it is read once from the handler settings.
    /// </summary>
    private readonly bool _donNotCallLock;

    public GetUserByLdapMessageHandler(ISettings settings, ILoggerFactory loggerFactory, ISingleRmqBus bus, IRoleRepository roleRepository, IRoleService roleService, ILdapProviderAuthService ldapProviderAuthService, ILdapSyncScheduleRepository ldapSyncScheduleRepository, IUserService userService, Contracts.UserTasks.ITaskRepository taskRepository, ILdapSyncResultRepository resultRepository)
    {
        _logger = loggerFactory.CreateLogger<GetUserByLdapMessageHandler>();
        _taskRepository = taskRepository;
        _resultRepository = resultRepository;
        _bus = bus;
        _roleRepository = roleRepository;
        _roleService = roleService;
        _ldapProviderAuthService = ldapProviderAuthService;
        _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
        _userService = userService;
        _donNotCallLock = MessageHandlerSettingsHelper.GetAttBoolValue(settings, "donNotCallLock");
    }

    /// <summary>
    /// Steps run in a fixed order: groups, user ids, last date, group members, then blocking.
    /// Exceptions inside the outer try are logged and fail the task but are not rethrown.
    /// </summary>
    public void Handle(GetUserByLdapMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start export ldap roles customerId:{CustomerId}", message.Customer.Id);
        }

        //пользователи выгружены в первый раз - у нас нет текущих активных пользователей
        var isFirstLoadForCustomer = !_userService.Get(new UserListConditions { Type = Contracts.Chat.V2.Users.UserType.User, Offset = 0, Count = 1, CustomerIds = new List<int> { message.Customer.Id }, Statuses = new() { UserStatus.Active } })
            .FastAny();

        // The first-load check above runs before this try, so an exception from it leaves Handle
        // without marking the task failed.
        try
        {
            // Without a TaskId, no progress, counters or result rows are written; the sync itself
            // still runs and only logs.
            if (message.TaskId.HasValue)
            {
                LdapSyncProgress.Start(_taskRepository, message.TaskId.Value, _logger);
            }

            var counters = new Dictionary<string, int>();
            var resultItems = new List<LdapSyncResult>();

            #region Roles

            // Stays null if reading groups throws, and then no ImportGroupMembersMessage is
            // published further down.
            List<Contracts.Chat.V2.Contacts.AdminAddRoleToUser>? exportedRoles = null;
            try
            {
                // Members are not loaded here; each role is sent on later in its own
                // ImportGroupMembersMessage.
                exportedRoles = _ldapProviderAuthService.GetAllRoles(message.Settings, isLoadMembers: false, customerId: message.Customer.Id, changeDate: null);
                foreach (var role in exportedRoles)
                {
                    TryExportRole(role, message.Customer.Id, counters, resultItems, message.TaskId);
                }
            }
            catch (Exception e)
            {
                // A failed read of all groups adds one to groupsFailed, the same key a single
                // failing role uses.
                _logger.LogError(e, "Get groups by Ldap error for CustomerId:{CustomerId} Server:{SettingsServer}. {ExMessage}", message.Customer.Id, message.Settings.Server, e.Message);
                AddCounter(counters, "groupsFailed");
                if (message.TaskId.HasValue)
                {
                    resultItems.Add(LdapSyncResultWriter.Error(message.TaskId.Value, message.Customer.Id, LdapSyncObjectType.Group, message.Settings.Server, LdapSyncStage.ReadingGroups, e.Message));
                }
            }

            if (message.TaskId.HasValue)
            {
                // Group results are written before the user stage begins; counters are pushed only
                // when at least one role was counted or the read failed.
                LdapSyncResultWriter.Save(_resultRepository, resultItems, _logger);
                if (counters.Count > 0)
                {
                    LdapSyncProgress.AddCounters(_taskRepository, message.TaskId.Value, counters, logger: _logger);
                }
                LdapSyncProgress.SetStage(_taskRepository, message.TaskId.Value, LdapSyncStage.SearchingUsers, _logger);
            }
            #endregion

            // Taken before the user ids are read, so the saved last date is no later than the
            // start of this read.
            var currentDate = DateTime.UtcNow;
            var totalUsers = new List<string>();
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start export ldap customerId:{CustomerId}", message.Customer.Id);
            }

            // The callback gets batches of up to 50 uids. Each uid is published as its own
            // ImportSigleUserMessage with the TaskId, and all uids collect in totalUsers. When
            // ChangeDate is set, it is passed to the service, so totalUsers holds only the uids
            // returned for that date.
            _ldapProviderAuthService.GetAllUIds(message.Settings, (users) =>
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Send message to save exported ldap customerId:{CustomerId}; count: {UsersCount}", message.Customer.Id, users.Count);
                }

                if (users.FastAny())
                {
                    foreach (var user in users)
                    {
                        _bus.Publish(new ImportSigleUserMessage { UIds = [user], Settings = message.Settings, CustomerId = message.Customer.Id, TaskId = message.TaskId });
                    }
                    totalUsers.AddRange(users);
                }
            }, batchSize: 50, changeDate: message.ChangeDate);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Ldap sync CustomerId: {CustomerId} DN: {SettingsDn} Filter: {SettingsUserFilter} Get users from AD: {TotalUsersCount}", message.Customer.Id, message.Settings.DN, message.Settings.UserFilter, totalUsers.Count);
            }
            if (message.TaskId.HasValue)
            {
                // The total is the number of uids published above, not the number saved.
                LdapSyncProgress.Report(_taskRepository, message.TaskId.Value, total: totalUsers.Count, logger: _logger);
                LdapSyncProgress.SetStage(_taskRepository, message.TaskId.Value, LdapSyncStage.SavingUsers, _logger);
            }

            if (message.Customer?.Id != null)
            {
                // Written before group members and blocking run, so an exception in those later
                // steps still leaves the new last date stored.
                _ldapSyncScheduleRepository.SetLastDate(new()
                {
                    CustomerId = message.Customer.Id,
                    LastDate = currentDate,
                });
            }

            if (exportedRoles != null)
            {
                if (message.TaskId.HasValue)
                {
                    LdapSyncProgress.SetStage(_taskRepository, message.TaskId.Value, LdapSyncStage.UpdatingGroupMembers, _logger);
                }
                // One message per role read earlier, including roles whose export threw and was
                // only counted as groupsFailed.
                foreach (var r in exportedRoles)
                {
                    _bus.Publish(new ImportGroupMembersMessage { Role = r, Settings = message.Settings, TaskId = message.TaskId });
                }
            }

            #region Ban not synced users from AD
            // Example: a first full load for a customer with no active users skips blocking; an
            // incremental run, or a full run for a customer that already has active users, blocks
            // unless _donNotCallLock is set.
            if (!_donNotCallLock && (message.ChangeDate.HasValue || !isFirstLoadForCustomer))
            {
                if (message.TaskId.HasValue)
                {
                    LdapSyncProgress.SetStage(_taskRepository, message.TaskId.Value, LdapSyncStage.BlockingAbsentUsers, _logger);
                }
                BanNotSyncedUsers(message, totalUsers);
            }
            #endregion
            // After blocking, the task is left at the SavingUsers stage when this handler ends.
            if (message.TaskId.HasValue)
            {
                LdapSyncProgress.SetStage(_taskRepository, message.TaskId.Value, LdapSyncStage.SavingUsers, _logger);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Get user by Ldap error for Server:{SettingsServer}. {ExMessage}", message.Settings.Server, e.Message);
            if (message.TaskId.HasValue)
            {
                // The exception is not rethrown, so the message is treated as handled even though
                // the task is marked failed.
                LdapSyncProgress.Fail(_taskRepository, message.TaskId.Value, _logger);
            }
        }
    }

    #region Roles
    /// <summary>
    /// Adds the counter key returned by ExportRole. On an exception it adds groupsFailed instead
    /// and records an error row labelled with the role name, or its Uid when the name is null.
    /// </summary>
    private void TryExportRole(Contracts.Chat.V2.Contacts.AdminAddRoleToUser r, int customerId, Dictionary<string, int> counters, List<LdapSyncResult> results, long? taskId)
    {
        try
        {
            AddCounter(counters, ExportRole(r, customerId, results, taskId));
        }
        catch (Exception e)
        {
            // Ошибка одной группы не должна обрывать выгрузку остальных (и дальше — пользователей).
            _logger.LogError(e, "Export role error uid:{RUid};{RName} CustomerId:{CustomerId}. {ExMessage}", r.Uid, r.Name, customerId, e.Message);
            AddCounter(counters, "groupsFailed");
            if (taskId.HasValue)
            {
                results.Add(LdapSyncResultWriter.Error(taskId.Value, customerId, LdapSyncObjectType.Group, r.Name ?? r.Uid, LdapSyncStage.ReadingGroups, e.Message));
            }
        }
    }

    private static void AddCounter(Dictionary<string, int> counters, string name)
    {
        // Example: the first groupsCreated sets the value to 1, and a second one raises it to 2.
        counters[name] = counters.TryGetValue(name, out var c) ? c + 1 : 1;
    }

    //обработать данные роли из ldap
    private string ExportRole(Contracts.Chat.V2.Contacts.AdminAddRoleToUser r, int customerId, List<LdapSyncResult> results, long? taskId)
    {
        string counter;
        // The role is looked up by the normalized Uid first; only when that finds nothing is the
        // legacy lookup tried.
        var существующаяРоль = _roleRepository.GetByExternalId(r.Uid);
        if (существующаяРоль != null)
        {
            // Only roles found by the normalized Uid pass through here; a migrated role gets its
            // Origin set inside MigrateLegacyExternalId.
            LdapRoleOrigin.EnsureMarked(_roleRepository, существующаяРоль, _logger);
        }
        // ADR-021: роль могла быть создана старым кодом с ExternalId = objectGUID-строки
        // (обратный байт-порядок) — перепривязываем, чтобы не плодить дубль при переходе
        // на нормализованный id.
        существующаяРоль ??= MigrateLegacyExternalId(r, customerId);

        if (существующаяРоль == null)
        {
            // A new role takes its ExternalId from the normalized Uid, so the next run finds it in
            // the first lookup.
            var role = new Role { CustomerId = customerId, ExternalId = r.Uid, Name = r.Name, Type = RoleType.User, Origin = ItemOrigin.Ldap };
            _roleService.Add(role);
            counter = "groupsCreated";
            if (taskId.HasValue)
            {
                results.Add(LdapSyncResultWriter.Change(taskId.Value, customerId, LdapSyncObjectType.Group, r.Name, LdapSyncAction.Created, LdapSyncStage.ReadingGroups));
            }
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Add Role uid:{RUid};{RName}", r.Uid, r.Name);
            }
        }
        else if (существующаяРоль.Name != r.Name)
        {
            // The old name is kept only for the attribute change recorded in the result row.
            var oldName = существующаяРоль.Name;
            существующаяРоль.Name = r.Name;
            _roleService.Update(существующаяРоль);
            counter = "groupsRenamed";
            if (taskId.HasValue)
            {
                results.Add(LdapSyncResultWriter.Change(taskId.Value, customerId, LdapSyncObjectType.Group, r.Name, LdapSyncAction.Renamed, LdapSyncStage.ReadingGroups,
                    [new LdapSyncAttributeChange { Attribute = "name", Old = oldName, New = r.Name }]));
            }
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Update Role uid:{RUid};{RName}", r.Uid, r.Name);
            }
        }
        else
        {
            // A role whose name is unchanged is not written back at all.
            counter = "groupsUnchanged";
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Role export uid:{RUid};{RName}", r.Uid, r.Name);
        }

        // Returns groupsCreated, groupsRenamed or groupsUnchanged; TryExportRole uses this as the
        // counter key.
        return counter;
    }

    // ADR-021 (миграция): роль, созданная старым кодом, имеет ExternalId = исходный uid (OriginalUid).
    // Нормализованный uid роли ещё не найден — ищем по исходному; при совпадении customer и имени
    // перепривязываем роль на нормализованный id. Иначе возвращаем null — будет создана новая роль.
    private Role? MigrateLegacyExternalId(Contracts.Chat.V2.Contacts.AdminAddRoleToUser exported, int customerId)
    {
        // No migration is tried when there is no OriginalUid, when it equals Uid (the first lookup
        // already covered it) or when it contains a NUL character. Returning null makes ExportRole
        // create a new role.
        if (string.IsNullOrEmpty(exported.OriginalUid)
            || exported.OriginalUid == exported.Uid
            || exported.OriginalUid.Contains('\0'))
        {
            return null;
        }

        var legacyRole = _roleRepository.GetByExternalId(exported.OriginalUid);
        // All three must match: a legacy role of another customer, or one with a different name,
        // is left untouched, and ExportRole creates a new role.
        if (legacyRole == null || legacyRole.CustomerId != customerId || legacyRole.Name != exported.Name)
        {
            return null;
        }

        legacyRole.ExternalId = exported.Uid;
        legacyRole.Origin = ItemOrigin.Ldap;
        // The role is written both through the repository and through the role service.
        _roleRepository.Save(legacyRole);
        _roleService.Update(legacyRole);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Role {RoleId} ExternalId migrated to {RUid}", legacyRole.Id, exported.Uid);
        }

        return legacyRole;
    }
    #endregion

    #region Other

    //по данным полученным из LDAP, пометить пользователей из AD на бан
    private void BanNotSyncedUsers(GetUserByLdapMessage message, List<string> totalUsers)
    {
        // Keeps the list built in Handle; in the incremental case totalUsers is then replaced by a
        // full re-read.
        var oldTotalUsers = totalUsers;

        //Если выгружены все данные из AD, то пользователи не должны содержаться в списке текущих пользователей с таким же externalId
        if (message.ChangeDate.HasValue)
        {
            //зачитать обратно, так как в список добавлены только новые пользователи
            totalUsers = new();
            // A null change date returns every uid, so blocking compares against the full
            // directory, not only the changed users.
            _ldapProviderAuthService.GetAllUIds(message.Settings, (users) =>
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Get ldap users for find old.  CustomerId :{CustomerId}; count: {UsersCount}", message.Customer.Id, users.Count);
                }

                if (users.FastAny())
                {
                    totalUsers.AddRange(users);
                }
            }, 50, null);

            // Example: 120 uids in the full re-read and 5 changed in Handle give 115
            // usersUnchanged.
            var count = totalUsers.Count - oldTotalUsers.Count;
            if (count > 0 && message.TaskId.HasValue)
            {
                LdapSyncProgress.AddCounters(_taskRepository, message.TaskId.Value, new() { { "usersUnchanged", count } }, logger: _logger);
            }
        }

        const int size = 1000;
        var offset = 0;
        List<User> users = new();
        // Pages of 1000 active users stop at the first page that is not full. Example: 2300 users
        // read as 1000, 1000 and 300; exactly 2000 needs one more, empty read.
        while (true)
        {
            var pageUsers = _userService.Get(new UserListConditions { Type = Contracts.Chat.V2.Users.UserType.User, Offset = offset, Count = size, CustomerIds = new List<int> { message.Customer.Id }, Statuses = new() { UserStatus.Active } }).ToList();
            pageUsers = _userService.GetByIds(pageUsers.Select(x => x.Id).ToList(), false);

            users.AddRange(pageUsers);
            offset += size;
            if (pageUsers.Count != size)
            {
                break;
            }
        }

        // Сопоставление LDAP→БД по ExternalId — словарём (O(1)). Параллельно кладём обратный
        // перевод legacy-GUID-строки (ADR-021), чтобы непривязанные к новому id пользователи
        // со старым ExternalId не деактивировались по ошибке.
        var ldapUids = new Dictionary<string, string>(totalUsers.Count);
        foreach (var uid in totalUsers)
        {
            // Each key maps to the normalized uid. The legacy GUID string form, when one exists,
            // is added as a second key, so a user still holding the legacy ExternalId counts as
            // present.
            ldapUids[uid] = uid;
            var legacyUid = LdapValueHelper.GetLegacyGuidString(uid);
            if (!string.IsNullOrEmpty(legacyUid))
            {
                ldapUids[legacyUid] = uid;
            }
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("BanNotSyncedUsers process. CustomerId: {CustomerId} Total users from AD: {TotalUsersCount}  Total users from DB: {Count}", message.Customer.Id, totalUsers.Count, users.Count);
        }
        var banned = 0;
        var deactivationResults = new List<LdapSyncResult>();
        foreach (var user in users)
        {
            // A user is blocked only when neither the ExternalId nor a non-empty Login matches a
            // directory key.
            if (!ldapUids.ContainsKey(user.Contact.ExternalId))
            {
                if (string.IsNullOrEmpty(user.Contact.Login) || !ldapUids.ContainsKey(user.Contact.Login))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("BanNotSyncedUser for CustomerId: {CustomerId} userId:{UserId};Login:{UserLogin} ExternalId:{ContactExternalId}", message.Customer.Id, user.Id, user.Login, user.Contact.ExternalId);
                    }

                    _userService.ChangeStatus(user.Id, UserStatus.Blocked);
                    banned++;
                    if (message.TaskId.HasValue)
                    {
                        // The result row shows the full name, or the login when the full name is
                        // blank.
                        var userName = string.IsNullOrWhiteSpace(user.Contact.FullName) ? user.Login : user.Contact.FullName;
                        deactivationResults.Add(LdapSyncResultWriter.Change(message.TaskId.Value, message.Customer.Id, LdapSyncObjectType.User, userName, LdapSyncAction.Blocked, LdapSyncStage.BlockingAbsentUsers));
                    }
                }
            }
        }
        if (deactivationResults.Count > 0)
        {
            // Rows are collected only when there is a TaskId, so nothing is saved without one.
            LdapSyncResultWriter.Save(_resultRepository, deactivationResults, _logger);
        }
        if (banned > 0 && message.TaskId.HasValue)
        {
            LdapSyncProgress.AddCounters(_taskRepository, message.TaskId.Value, new() { { "usersBlocked", banned } }, logger: _logger);
        }

        //по данным полученным из БД, найти недостающих  пользователей и поместить на обработку
        // ExternalId существующих пользователей — в HashSet для поиска за O(1).
        var existingIds = new HashSet<string>(users.ConvertAll(u => u.Contact.ExternalId));

        // Uids whose normalized or legacy form matches no active user's ExternalId are published,
        // minus those already sent from Handle, and without a TaskId. In a full run totalUsers is
        // the same list as oldTotalUsers, so Except removes every uid and nothing is published.
        var newUsers = totalUsers.Where(uid => !existingIds.Contains(uid) && !existingIds.Contains(LdapValueHelper.GetLegacyGuidString(uid) ?? uid)).Except(oldTotalUsers).ToList();
        foreach (var uid in newUsers)
        {
            _bus.Publish(new ImportSigleUserMessage { UIds = [uid], Settings = message.Settings, CustomerId = message.Customer.Id });
        }
    }

    #endregion

}
