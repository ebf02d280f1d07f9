/*
 * Imports roles and users from two semicolon-separated CSV files for one customer and publishes
 * the users as a single bus message. Execute loads the role file first and creates any role or
 * parent role the customer lacks. It then loads the user file and attaches each user's role by
 * name, creating missing roles without a parent. The portalRoles list is shared state:
 * GetOrAddRole appends each role it saves, so later rows see roles created earlier in the same
 * run. Each source file is renamed after it is read, so it is processed once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Processing.Handlers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Commands;

public sealed class CsvExportUsersCommand : ICommand
{
    private readonly ISettings _settings;
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IRoleRepository _roleRepository;

    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IUserService _userService;
    private readonly IUserRepository _userRepository;

    private readonly ILogger _logger;

    /// <summary>
    /// The user file path comes from "usercsv" (default "users2.csv"); the role file path comes
    /// from "roles" (default "roles.csv").
    /// </summary>
    private readonly string _userCsv;
    private readonly string _roleCsv;
    private int _customerId;

    public CsvExportUsersCommand(ISettings settings, ILoggerFactory loggerFactory, IDocumentDirectoryRepository documentDirectoryRepository,
        IRoleRepository roleRepository, ISingleRmqBus singleRmqBus, IDirectoryService directoryService)
    {
        _settings = settings;
        _documentDirectoryRepository = documentDirectoryRepository;
        _roleRepository = roleRepository;
        _singleRmqBus = singleRmqBus;
        _directoryService = directoryService;

        _logger = loggerFactory.CreateLogger<CsvExportUsersCommand>();

        _customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
        _userCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "usercsv", "users2.csv");
        _roleCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "roles", "roles.csv");
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var roles = new List<RoleExport>();
        var users = new List<UserExportData>();

        // Roles are loaded before users so that user rows can reuse roles created from the role
        // file.
        LoadData(_roleCsv, roles, MapRole);

        var portalRoles = _roleRepository.GetByCustomer(new List<int> { _customerId });

        foreach (var roleExport in roles)
        {
            // The parent is resolved first, with no parent of its own, so its id is known when the
            // child is created. A row with an empty Parent gives null here, and the child is
            // created at top level.
            var parent = GetOrAddRole(roleExport.Parent, portalRoles, null);
            // If a role with this name already exists, it is returned unchanged, and its parent is
            // not updated to match the file.
            GetOrAddRole(roleExport.Name, portalRoles, parent);
        }

        LoadData(_userCsv, users, MapUsers);
        foreach (var user in users)
        {
            if (!string.IsNullOrEmpty(user.RoleName))
            {
                // Roles created from a user row get no parent; users with an empty role column
                // keep Role unset.
                user.Role = GetOrAddRole(user.RoleName, portalRoles, null);
            }
        }

        var message = new UserExportDataMessage
        {
            Items = users
        };

        // All users go out in one message, including rows whose fields are all defaults; a missing
        // user file still publishes an empty Items list.
        _singleRmqBus.Publish(message);
    }

    /// <summary>
    /// Returns null for an empty name. Otherwise it returns the role with that exact name from r,
    /// or saves a new User-type role for the customer, with ParentId taken from parent, and appends
    /// it to r. The match is case-sensitive, so "Admin" and "admin" become two roles.
    /// </summary>
    private Role GetOrAddRole(string roleExportParent, List<Role> r, Role parent)
    {
        Role parentEntity = null;
        if (!string.IsNullOrEmpty(roleExportParent))
        {
            parentEntity = GetRoleByName(r, roleExportParent);
            if (parentEntity == null)
            {
                // The entity returned by the repository is what gets cached and returned, so its
                // Id can serve as ParentId for later children.
                parentEntity = _roleRepository.Save(
                    new Role
                    {
                        CustomerId = _customerId,
                        Name = roleExportParent,
                        Type = RoleType.User,
                        ParentId = parent?.Id
                    });

                r.Add(parentEntity);
            }
        }

        return parentEntity;
    }

    private static Role GetRoleByName(List<Role> r, string name)
    {
        return r.FirstOrDefault(x => x.Name == name);
    }

    /// <summary>
    /// Same parsing as the email import, but ';' is the only separator; a missing file leaves the
    /// list empty.
    /// </summary>
    private static void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func)
        where TValue : class, new()
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        var items = File.ReadAllLines(fileName);

        var info = new FileInfo(fileName);
        // The rename runs only when the file's directory is known; the lines were already read
        // into memory.
        if (info.Directory != null)
        {
            var nameProcessed = Path.Combine(info.Directory.FullName, $"_{info.Name}");
            info.MoveTo(nameProcessed, true);
        }

        var headers = new Dictionary<int, string>();
        for (var i = 0; i < items.Length; i++)
        {
            var array = items[i].Split(';');

            if (i == 0)
            {
                FillHeaders(array, headers);
            }
            else
            {
                var obj = new TValue();

                for (var j = 0; j < array.Length; j++)
                {
                    var value = array[j];
                    // Empty cells and NULL, in any case, leave the field at its default.
                    if (string.IsNullOrEmpty(value) || value.ToUpperInvariant() == "NULL")
                    {
                        continue;
                    }

                    // Cells beyond the header width, or under an empty header, are dropped.
                    if (headers.ContainsKey(j))
                    {
                        var field = headers[j];
                        func.Invoke(field, obj, value);
                    }
                }

                users.Add(obj);
            }
        }
    }

    /// <summary>
    /// Header names are lower-cased and keyed by column index, so the columns may appear in any
    /// order in the file.
    /// </summary>
    private static void FillHeaders(string[] items, Dictionary<int, string> dict)
    {
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i].ToLowerInvariant();
            if (!string.IsNullOrEmpty(item))
            {
                dict[i] = item;
            }
        }
    }

    /// <summary>
    /// Example: header "login;role;email" and row "u1;;NULL" give Login "u1" and nothing else,
    /// because the empty role and the NULL email are skipped before this method is called. Unknown
    /// headers are ignored.
    /// </summary>
    private static void MapUsers(string field, UserExportData obj, string item)
    {
        switch (field.ToLowerInvariant())
        {
            case "username":
            case "login":
                obj.Login = item;
                break;
            case "externalid":
            case "esia_id":
                obj.ExternalId = item;
                break;
            case "firstname":
                obj.Firstname = item;
                break;
            case "lastname":
                obj.Lastname = item;
                break;
            case "email":
                obj.Email = item;
                break;
            case "password":
                obj.Password = item;
                break;
            case "phone":
                obj.Phone = item;
                break;
            case "role":
                obj.RoleName = item;
                break;
        }
    }

    /// <summary>
    /// In the role file, "name" is the role and "parent" its optional parent; other columns are
    /// ignored.
    /// </summary>
    private static void MapRole(string field, RoleExport obj, string item)
    {
        switch (field.ToLowerInvariant())
        {
            case "name":
                obj.Name = item;
                break;
            case "parent":
                obj.Parent = item;
                break;
        }
    }
}
