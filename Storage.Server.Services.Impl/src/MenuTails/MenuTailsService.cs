/*
 * Manages a customer's menu tiles (tails): it lists them, builds each user's view, creates and
 * updates them with uploaded icons, reorders and deletes them, and grants or revokes access to
 * them. GetTails, which GetUserTails and Upsert also call, first runs
 * CreateDefaultTailsForCustomer so that each module in MenuTailModuleTiles has a tail for the
 * customer; this check happens once per customer per service instance, guarded by
 * _defaultSettingMarker and a lock. Tails with Module None are resource tails whose access is
 * stored as entity rights. Tails bound to a module hand their access to the module access service.
 * Entities are mapped to two model shapes, and the icon URL comes from an uploaded file or a fixed
 * per-module path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.AccessRights;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.MenuTails;
using Storage.Server.Dal.MenuTails.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.MenuTails.Dtos;
using Storage.Server.Services.MenuTails.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using MessageKeys = Storage.Server.Common.MessageKeys;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.MenuTails
{
    public sealed class MenuTailsService : IMenuTailsService
    {
        /// <summary>
        /// Fixed data for the default module tiles: a static icon path per module and the set of
        /// modules that get a tail created automatically.
        /// </summary>
        internal static class MenuTailConsts
        {
            internal static class ModuleIconUrlConst
            {
                internal const string Mail = "/source/modules/icon-mail.svg";
                internal const string Calendar = "/source/modules/icon-calendar.svg";
                internal const string Disk = "/source/modules/icon-disk.svg";
                internal const string Admin = "/source/modules/icon-admin.svg";
                internal const string Draw = "/source/modules/icon-draw.svg";
                internal const string Payments = "/source/modules/icon-payments.svg";
                internal const string Contacts = "/source/modules/icon-contacts.svg";
                internal const string Team = "/source/modules/icon-team.svg";
                internal const string Projects = "/source/modules/icon-projects.svg";
                internal const string Pages = "/source/modules/icon-pages.svg";
                internal const string Forms = "/source/modules/icon-forms.svg";
            }



            /// <summary>
            /// CreateDefaultTailsForCustomer creates a default tail for each module value listed
            /// here that the customer lacks. A module added here also needs a case in
            /// FillDefaultSingleModule and in GetMenuTailIconUrl, whose switches throw for modules
            /// they don't list.
            /// </summary>
            internal static Dictionary<string, Modules> MenuTailModuleTiles =
                new Dictionary<string, Modules>
                    {
                        { "Mail", Modules.Mail },
                        { "Admin", Modules.Admin },
                        { "Calendar", Modules.Calendar },
                        { "Draw", Modules.Draw },
                        { "Payments", Modules.Payments },
                        { "Contacts", Modules.Contacts },
                        { "Disk", Modules.Disk },
                        { "Team", Modules.Team },
                        { "Projects", Modules.Projects },
                        { "Pages", Modules.Pages },
                        { "Forms", Modules.Forms }
                    };
        }



        private readonly IFileService _fileService;

        private readonly IMenuTailsRepository _menuTailsRepository;
        private readonly IExternalStorageFactory _externalStorageFactory;
        private readonly ILogger<MenuTailsService> _logger;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ICommonSettingsService _commonSettingsService;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IModuleAccessService _moduleAccessService;


        /// <summary>
        /// Suffix of the message-settings key that holds a module's localized titles; GetModuleKey
        /// prefixes it with the module name.
        /// </summary>
        private const string Key = "ModuleUrlData";
        /// <summary>
        /// Serializes the creation of default tails in CreateDefaultTailsForCustomer.
        /// </summary>
        private readonly object _syncDefSettings = new();
        /// <summary>
        /// Held in Upsert while a new tail's order is assigned and the row is first inserted.
        /// </summary>
        private readonly object _syncOrder = new();

        /// <summary>
        /// Customers whose default tails this service instance has already checked; once an entry
        /// is true, GetTails skips the database check for that customer.
        /// </summary>
        private Dictionary<long, bool> _defaultSettingMarker = new();
        private readonly Dal.Auth.IUserRepository _userRepository;
        private readonly Dal.Auth.IRoleService _roleService;

        public MenuTailsService(
            IFileService fileService, 
            IMenuTailsRepository menuTailsRepository,
            IExternalStorageFactory externalStorageFactory,
            ILoggerFactory loggerFactory,
            IMessageSettingsService messageSettingsService,
            ICommonSettingsService commonSettingsService,
            IAccessRightsService accessRightsService,
            IModuleAccessService moduleAccessService,
            Dal.Auth.IUserRepository userRepository,
            Dal.Auth.IRoleService roleService
            )
        {
            _userRepository = userRepository;
            _roleService = roleService;
            _menuTailsRepository = menuTailsRepository;
            _externalStorageFactory = externalStorageFactory;
            _messageSettingsService = messageSettingsService;
            _commonSettingsService = commonSettingsService;
            _accessRightsService = accessRightsService;
            _moduleAccessService = moduleAccessService;
            _fileService = fileService;
            _logger = loggerFactory.CreateLogger<MenuTailsService>();
        }

        /// <summary>
        /// Ensures the default tails exist, reads all of the customer's tails, hides Team and
        /// Payments tails as the settings and flag require, and maps each remaining tail to a short
        /// model in repository order.
        /// </summary>
        public List<MenuTailShortModel> GetTails(long customerId, bool includePayments = false)
        {
            // Both the cached settings and their TeamSettings may be null, so teamSettings can be
            // null here.
            var teamSettings = _commonSettingsService.GetCacheSettings()?.TeamSettings;

            CreateDefaultTailsForCustomer(customerId, teamSettings);

            var tails = _menuTailsRepository.GetTails(customerId, null);


            // Team tails are hidden only when settings exist and IsEnabled is explicitly false;
            // with null settings they stay, although the default step then creates no Team tail.
            if (teamSettings?.IsEnabled == false)
            {
                tails = tails.Where(x => x.Module != Modules.Team).ToList();
            }

            // GetUserTails passes true, so users can see Payments tails; Upsert uses the default
            // false.
            if (!includePayments)
            {
                tails = tails.Where(x => x.Module != Modules.Payments).ToList();
            }


            return tails.Select(MapTailShortModel).ToList();
        }

        /// <summary>
        /// Builds the tiles one user may see: Team tails, module tails for modules the user can
        /// access, and resource tails on which the user holds read rights.
        /// </summary>
        public List<MenuTailShortModel> GetUserTails(User user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            var tails = GetTails(user.CustomerId, true);

            var modulesAccess = _moduleAccessService.GetUserAccess(user);

            // Only resource tails need per-entity rights; module tails are checked against module
            // access instead.
            var resourceIds = tails
                .Where(x => x.TailType == TailType.ResourceTail)
                .Select(x => x.Id)
                .ToList();

            var accessRights = _accessRightsService.GetRights(resourceIds, user, EntityTypes.MenuTail, AccessType.Read);

            var result = new List<MenuTailShortModel>();
            // The result keeps this grouping, not the Order field: Team tails first, then
            // accessible module tails, then readable resource tails. Tails of any other kind are
            // left out.
            result.AddRange(tails.Where(x => x.Module == Modules.Team));
            result.AddRange(tails.Where(x => x.TailType == TailType.ModuleTail && modulesAccess.Contains(x.Module)));
            // The join keeps each resource tail whose Id equals the Value.Id of a returned right,
            // in tail order.
            result.AddRange(tails.Join(accessRights, x => x.Id, z => z.Value.Id, (x, _) => x));

            return result;
        }
        /// <summary>
        /// Returns null for an unknown id instead of throwing, unlike the access methods.
        /// </summary>
        public MenuTailModel GetTailById(long id)
        {
            var tail = _menuTailsRepository.GetTailById(id);

            if (tail == null)
            {
                return null;
            }

            return MapToMenuTailModel(tail);
        }


        /// <summary>
        /// Creates a tail when Id is 0 or updates it when Id is positive, and optionally stores a
        /// new icon from IconStream. IconStream must be non-null, since its Length is always read.
        /// </summary>
        public MenuTailModel  Upsert(MenuTailModel tail)
        {
            if (tail == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51012);

            if (tail.Id < 0)
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Menu tail id can not be less then 0");

            // allTails leaves out Payments tails, and Team tails when Team is disabled, so the new
            // order is computed from the remaining tails only.
            var allTails = GetTails(tail.CustomerId);
            var tailEntity = MapToMenuTail(tail);

            // A new tail is inserted first so the database assigns the Id that the icon file name
            // uses below.
            if (tail.Id == 0)
            {
                lock (_syncOrder)
                {
                    // Example: if the visible tails have orders 1 through 12, the new tail gets
                    // order 13.
                    var maxOrder = allTails.Select(x => x.Order).Max();
                    tail.Order = maxOrder + 1;
                    tailEntity.Order = tail.Order;
                    tailEntity = _menuTailsRepository.Upsert(tailEntity);
                }
            }

            // Blocks on the async lookup; the customer's storage supplies the StorageId for the
            // icon file.
            IPersistFileStorageService storage = _externalStorageFactory.GetByCustomerIdAsync(tail.CustomerId).Result;

            try
            {
                // A zero-length stream uploads nothing, so the entity keeps the IconFileId sent in
                // the model.
                if (tail.IconStream.Length > 0)
                {
                    // On an update whose model carries a non-zero icon id, that file is deleted
                    // before the replacement is saved.
                    if (tail.Id != 0 && tail.IconFileId != null && tail.IconFileId != 0)
                    {
                        // если это обновление, удаляем старый файл перед загрузкой нового.
                        var deletedIds = new List<long>
                        {
                            tail.IconFileId.Value
                        };
                        _fileService.Delete(deletedIds);
                    }


                    // Определяем тип файла максимально корректно.
                    // 1) Пытаемся определить по сигнатуре (magic bytes)
                    // 2) Если не удалось - application/octet-stream
                    string? contentType = tail.IconStream.GetContentType()?.ToLowerInvariantLocal();
                    // GetContentType may return null or empty, and the generic binary type is used
                    // then.
                    if (string.IsNullOrEmpty(contentType))
                    {
                        contentType = "application/octet-stream";
                    }

                    // The extension derived from the content type may be empty; the name then has
                    // no extension.
                    string extension = contentType.GetExtensionSafe();

                    // Формируем имя файла: сначала наше системное предпочтение, затем расширение по типу.
                    var nameBase = $"MenuTailIcon_{tailEntity.Id}";
                    // Example: tail 42 with a detected type gets "MenuTailIcon_42" followed by
                    // whatever GetExtensionSafe returns for that type.
                    var fileName = string.IsNullOrEmpty(extension) ? nameBase : nameBase + extension;

                    // The size comes from the stream length, and the file is stored with owner 0.
                    var item = new FileEntity()
                    {
                        Name = fileName,
                        Description = fileName,
                        MimeType = contentType,
                        Size = tail.IconStream.Length,
                        OwnerId = 0
                    };
                    var saveFileServiceRequest = new SaveFileServiceRequest()
                    {
                        StorageId = storage.StorageId,
                        Stream = tail.IconStream,
                        Item = item
                    };
                    var iconFile = _fileService.Save(saveFileServiceRequest);
                    // The new file id replaces whatever id the model carried.
                    tailEntity.IconFileId = iconFile.Id;
                }
            }
            catch (Exception e)
            {
                // Logs and rethrows with the original stack. The final upsert is then skipped, so
                // a new tail keeps the row inserted above without an icon.
                _logger.LogError(e, "Error saving/replace Icon. Error message:{EMessage}", e.Message);
                throw;
            }

            // Writes every field, including a new IconFileId; for a new tail this updates the row
            // inserted earlier under the same Id.
            return MapToMenuTailModel(_menuTailsRepository.Upsert(tailEntity));
        }

        /// <summary>
        /// Checks the requested positions and passes them to the repository, which applies them.
        /// </summary>
        public void SetTailsOrder(ICollection<MenuTailOrder> orders)
        {
            if (orders == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51012);

            if (orders.Any(order => order.TailId < 0))
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Tail id can not be less then 1");

            if (orders.Any(order => order.Order < 0))
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Tail order position can not be less then 1");

            try
            {
                // An ArgumentException from the repository becomes a BadRequest with the same
                // message; other exceptions propagate unchanged.
                _menuTailsRepository.SetOrder(orders);
            }
            catch (ArgumentException e)
            {
               throw new ApiException(ApiStatusCode.BadRequest, 51027, e.Message);
            }
        }

        /// <summary>
        /// Deletes the tail's icon file if it has one, then the tail. For an unknown id no file is
        /// touched, but the repository Delete is still called.
        /// </summary>
        public void DeleteTail(long id)
        {
            var tail = _menuTailsRepository.GetTailById(id);
            if (tail?.IconFileId != null)
            {
                var deletedIds = new List<long>
                    {
                        tail.IconFileId.Value
                    };

                _fileService.Delete(deletedIds);
            }

            _menuTailsRepository.Delete(id);
            // Cached access rights are cleared after the delete, so later lookups reflect the
            // removed tail.
            _accessRightsService.ClearCache();
        }

        /// <summary>
        /// Lists who may access a tail. Resource tails report entity rights with their access type;
        /// module tails report the module's roles and users.
        /// </summary>
        public AccessRightsResponse GetGrantAccess(int id)
        {
            var tail = _menuTailsRepository.GetTailById(id);
            if (tail == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51019, "NotFoundAll");

            var response = new AccessRightsResponse
            {
                EntityId = id,
                EntityType = EntityTypes.MenuTail
            };
            
            // Rights on a resource tail are split by kind: role rights go to Roles and user rights
            // go to Users, each keeping its access type.
            if (tail.Module == Modules.None)
            {
                var rights = _accessRightsService.GetRights(id, EntityTypes.MenuTail);

                response.Roles = rights.Where(right => right.Kind == AccessRightKind.Role)
                    .Select(right => new AccessItemDto
                    {
                        Id = right.PrincipalId,
                        AccessType = right.Type
                    })
                    .ToList();

                response.Users = rights.Where(right => right.Kind == AccessRightKind.User)
                    .Select(right => new AccessItemDto
                    {
                        Id = right.PrincipalId,
                        AccessType = right.Type
                    })
                    .ToList();
            }
            else
            {
                // Module access carries only principal ids, so AccessType stays at its default for
                // these items.
                var roles = _moduleAccessService.GetRoles(tail.Module, tail.CustomerId).Select(x => new AccessItemDto
                {
                    Id = x.Id,
                });

                response.Roles = roles.ToList();

                response.Users = _moduleAccessService.GetUsers(tail.Module, tail.CustomerId).Select(x => new AccessItemDto
                {
                    Id = x.Id,
                }).ToList();
            }

            return response;
        }



        /// <summary>
        /// Grants the requested roles and users access to a tail after removing those of other
        /// customers. An unknown tail gives a BadRequest.
        /// </summary>
        public void GrantAccess(int id, GrantMenuTailAccessRequest request, User user)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var tail = _menuTailsRepository.GetTailById(id);
            if (tail == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51019, "NotFoundAll");

            // Filtering runs before any grant, so ids of other customers never reach either access
            // service.
            request = FilterByCustomer(request, tail.CustomerId);

            if (tail.Module == Modules.None)
            {
                // Null or empty id lists are skipped, so a request may carry only roles or only
                // users.
                if (request.RoleIds?.Count > 0)
                {
                    _accessRightsService.GrantRoleAccessToEntity(
                        request.RoleIds,
                        EntityTypes.MenuTail,
                        id,
                        request.AccessType,
                        user
                    );
                }

                if (request.UserIds?.Count > 0)
                {
                    _accessRightsService.GrantUserAccessToEntity(
                        request.UserIds,
                        EntityTypes.MenuTail,
                        id,
                        request.AccessType,
                        user
                    );
                }
            }
            else
            {
                // Module grants are keyed by module and not by this tail's id, so they apply to
                // the module as a whole, and the request's access type is not passed.
                if (request.RoleIds?.Count > 0)
                {
                    _moduleAccessService.AddRolesAccess(tail.Module, request.RoleIds, user);
                }

                if (request.UserIds?.Count > 0)
                {
                    _moduleAccessService.AddUsersAccess(tail.Module, request.UserIds, user);
                }
            }
        }


        /// <summary>
        /// Revoke, like GrantAccess, drops the ids of other organisations.
        /// </summary>
        public void RevokeAccess(long id, RevokeMenuTailAccessRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var tail = _menuTailsRepository.GetTailById(id);
            if (tail == null)
                throw new ApiException(ApiStatusCode.BadRequest, 51019, "NotFoundAll");

            // Users and roles from other organisations are dropped before anything is revoked.
            var filtered = FilterByCustomer(new GrantMenuTailAccessRequest { UserIds = request.UserIds, RoleIds = request.RoleIds }, tail.CustomerId);
            request = new RevokeMenuTailAccessRequest { UserIds = filtered.UserIds, RoleIds = filtered.RoleIds };

            // Mirrors GrantAccess: resource tails lose entity rights, and module tails lose module
            // access for the filtered ids.
            if (tail.Module == Modules.None)
            {
                if (request.RoleIds?.Count > 0)
                {
                    _accessRightsService.RevokeRoleAccessToEntity(
                        request.RoleIds,
                        EntityTypes.MenuTail,
                        id
                    );
                }

                if (request.UserIds?.Count > 0)
                {
                    _accessRightsService.RevokeUserAccessToEntity(
                        request.UserIds,
                        EntityTypes.MenuTail,
                        id
                    );
                }
            }
            else
            {
                if (request.RoleIds?.Count > 0)
                {
                    _moduleAccessService.DeleteRolesAccess(tail.Module, request.RoleIds);
                }

                if (request.UserIds?.Count > 0)
                {
                    _moduleAccessService.DeleteUsersAccess(tail.Module, request.UserIds);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the request that keeps only users and roles belonging to customerId
        /// and carries the same access type.
        /// </summary>
        private GrantMenuTailAccessRequest FilterByCustomer(GrantMenuTailAccessRequest request, long customerId)
        {
            // Users are loaded in one call and kept only if their CustomerId matches, so ids with
            // no user are dropped too. A null or empty list passes through unchanged.
            var userIds = request.UserIds?.Count > 0
                ? _userRepository.GetByIdsWithoutRoles(request.UserIds).Where(x => x.CustomerId == customerId).Select(x => x.Id).ToList()
                : request.UserIds;

            // Each role is looked up on its own; an unknown role gives null, which never matches,
            // so it is dropped. A null RoleIds stays null.
            var roleIds = request.RoleIds?.Where(x => _roleService.GetRole(x)?.CustomerId == customerId).ToList();

            
            // Example: UserIds [5, 7] where user 7 belongs to another customer leaves [5]; the
            // counts 2 and 1 differ, so a warning is logged.
            if (_logger.IsEnabled(LogLevel.Warning) &&
                (userIds?.Count != request.UserIds?.Count ||
                roleIds?.Count != request.RoleIds?.Count))
            {
                _logger.LogWarning(
                    "Пропущены пользователи/роли другой организации при выдаче или снятии доступа к плитке (CustomerId {CustomerId})", customerId);
            }

            return new GrantMenuTailAccessRequest { UserIds = userIds, RoleIds = roleIds, AccessType = request.AccessType };
        }

        /// <summary>
        /// Adds a tail for every module in MenuTailModuleTiles that the customer has no tail for,
        /// renumbers all of the customer's tails, and records the customer in
        /// _defaultSettingMarker.
        /// </summary>
        private void CreateDefaultTailsForCustomer(long customerId, TeamSettings teamSettings)
        {
            // A quick check without the lock, repeated inside the lock so that two threads seeing
            // a missing entry don't both create tails.
            if (_defaultSettingMarker.TryGetValue(customerId, out var hasTails) && hasTails)
            {
                return;
            }
            lock (_syncDefSettings)
            {
                if (_defaultSettingMarker.TryGetValue(customerId, out hasTails) && hasTails)
                {
                    return;
                }
                var moduleListInCaptcha = MenuTailConsts.MenuTailModuleTiles.Select(x => x.Value).ToList();
                var tailList = _menuTailsRepository.GetTails(customerId, null);
                // Resource tails have Module None and are excluded, so only module-bound tails
                // count as existing.
                var existModuleTilesInDb = tailList.Where(x => x.Module != Modules.None).Select(x => x.Module).ToList();
                // Example: if the customer has tails only for Mail and Disk, every other listed
                // module is created here, with Team subject to the team setting.
                var resultListForCreate = moduleListInCaptcha.Except(existModuleTilesInDb).ToList();
                if (resultListForCreate.FastAny())
                {
                    foreach (var moduleType in resultListForCreate)
                    {
                        var tailByModule = FillDefaultSingleModule(customerId, moduleType, teamSettings);
                        if (tailByModule != null)
                        {
                            // Each created tail is inserted at index 0, so new tails come before
                            // the existing ones and the one created last ends up first.
                            tailList.Insert(0, tailByModule);
                        }
                    }
                    // Renumbers the whole list from 1, replacing any earlier order; existing tails
                    // shift down by the number of tails added.
                    foreach (var row in tailList.Select((value, index) => new { value, index }))
                    {
                        row.value.Order = row.index + 1;
                    }

                    // Every tail is written, since existing tails may have a new Order. New tails
                    // get their ids from this upsert.
                    foreach (var tail in tailList)
                    {
                        _menuTailsRepository.Upsert(tail);
                    }
                }
                // Set even when nothing was created or Team was skipped, so a Team tail is not
                // created on later calls in this instance even if Team is enabled afterwards.
                _defaultSettingMarker.Add(customerId, true);
            }
        }
        /// <summary>
        /// Builds an unsaved default tail for one module, or returns null for Team when team
        /// settings are missing or not enabled.
        /// </summary>
        private MenuTail FillDefaultSingleModule(long customerId, Modules module, TeamSettings teamSettings)
        {

            if (module == Modules.Team && teamSettings?.IsEnabled != true)
            {
                return null;
            }
            // Team is the only default tile created as an external tail; every other module gets a
            // module tail.
            var tail = new MenuTail()
            {
                CustomerId = customerId,
                Module = module,
                TailType = module == Modules.Team ? TailType.ExternalTail : TailType.ModuleTail
            };

            // Each module's URL is read from message settings under its own key, while Team takes
            // the URL from team settings, which the check above ensures are present.
            tail.Url = module switch
            {
                Modules.Disk => _messageSettingsService.GetByKey(MessageKeys.SiteUrl),
                Modules.Admin => _messageSettingsService.GetByKey(MessageKeys.AdminUrl),
                Modules.Calendar => _messageSettingsService.GetByKey(MessageKeys.CalendarUrl),
                Modules.Draw => _messageSettingsService.GetByKey(MessageKeys.DrawUrl),
                Modules.Mail => _messageSettingsService.GetByKey(MessageKeys.MailUrl),
                Modules.Projects => _messageSettingsService.GetByKey(MessageKeys.ProjectsUrl),
                Modules.Contacts => _messageSettingsService.GetByKey(MessageKeys.ContactsUrl),
                Modules.Pages => _messageSettingsService.GetByKey(MessageKeys.PagesUrl),
                Modules.Forms => _messageSettingsService.GetByKey(MessageKeys.FormsUrl),
                Modules.Payments => _messageSettingsService.GetByKey(MessageKeys.PaymentsUrl),
                Modules.Team => teamSettings.Url,
                _ => throw new ApiException(ApiStatusCode.BadRequest, $"Unknown module type {module}")
            };

            // Titles are read from a JSON setting whose key is the module name plus the suffix,
            // and only its Culture part is stored. If that setting is empty or fails to parse,
            // TitlesJson stays unset.
            var key = GetModuleKey(module);
            var json = _messageSettingsService.GetByKey(key);
            if (!string.IsNullOrEmpty(json))
            {
                if (JsonHelper.TryParseJson(json, out ModuleUrlDataContainer urlData))
                    tail.TitlesJson = JsonConvert.SerializeObject(urlData.Culture);
            }

            return tail;
        }
        /// <summary>
        /// An uploaded icon takes precedence and is served through the file stream endpoint.
        /// Otherwise each known module has a fixed path, and a tail with any other module, such as
        /// a resource tail, and no icon throws.
        /// </summary>
        private static string GetMenuTailIconUrl(MenuTail tail)
        {
            if (tail.IconFileId != null)
            {
                return $"/api/v1/files/stream?id={tail.IconFileId}";
            }

            return tail.Module switch
            {
                Modules.Mail => MenuTailConsts.ModuleIconUrlConst.Mail,
                Modules.Calendar => MenuTailConsts.ModuleIconUrlConst.Calendar,
                Modules.Draw => MenuTailConsts.ModuleIconUrlConst.Draw,
                Modules.Disk => MenuTailConsts.ModuleIconUrlConst.Disk,
                Modules.Projects => MenuTailConsts.ModuleIconUrlConst.Projects,
                Modules.Admin => MenuTailConsts.ModuleIconUrlConst.Admin,
                Modules.Contacts => MenuTailConsts.ModuleIconUrlConst.Contacts,
                Modules.Pages => MenuTailConsts.ModuleIconUrlConst.Pages,
                Modules.Forms => MenuTailConsts.ModuleIconUrlConst.Forms,
                Modules.Payments => MenuTailConsts.ModuleIconUrlConst.Payments,
                Modules.Team => MenuTailConsts.ModuleIconUrlConst.Team,
                _ => throw new ArgumentException($"Tail \"{tail.Id}\" have unknown module and IconFileId is null", nameof(tail))
            };
        }

        /// <summary>
        /// Builds the listing model. Because the icon URL is resolved here, mapping throws for a
        /// tail that has neither an icon nor a known module.
        /// </summary>
        private MenuTailShortModel MapTailShortModel(MenuTail tail)
        {
            return new MenuTailShortModel()
            {
                Id = tail.Id,
                TitleLocals = tail.Titles,
                TailType = tail.TailType,
                Module = tail.Module,
                IconUrl = GetMenuTailIconUrl(tail),
                Url = tail.Url,
                Order = tail.Order
            };
        }

        /// <summary>
        /// Builds the full model returned by GetTailById and Upsert; the stored Url is exposed as
        /// RedirectUrl.
        /// </summary>
        private static MenuTailModel MapToMenuTailModel(MenuTail tail)
        {
            return new MenuTailModel
            {
                Id = tail.Id,
                Titles = tail.Titles,
                IconUrl = GetMenuTailIconUrl(tail),
                RedirectUrl = tail.Url,
                Module = tail.Module,
                Order = tail.Order,
                IconFileId = tail.IconFileId,
                TailType = tail.TailType,
                CustomerId = tail.CustomerId
            };
        }



        /// <summary>
        /// The reverse of MapToMenuTailModel: the titles are serialized to JSON, and RedirectUrl is
        /// stored as Url.
        /// </summary>
        private static MenuTail MapToMenuTail(MenuTailModel tailModel)
        {
            return new MenuTail()
            {
                Id = tailModel.Id,
                TitlesJson = JsonConvert.SerializeObject(tailModel.Titles),
                Url = tailModel.RedirectUrl,
                Module = tailModel.Module,
                Order = tailModel.Order,
                IconFileId = tailModel.IconFileId,
                TailType = tailModel.TailType,
                CustomerId = tailModel.CustomerId
            };
        }

        /// <summary>
        /// Example: Modules.Team gives "Team|ModuleUrlData".
        /// </summary>
        private static string GetModuleKey(Modules module)
        {
            return $"{module}|{Key}";
        }
    }
}
