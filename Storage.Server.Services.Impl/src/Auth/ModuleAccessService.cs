/*
 * Grants, lists and revokes guest access from users and roles to application-backed modules, and
 * works out which modules a user may open. On first use it loads all applications once from the
 * repository and builds two dictionaries: one from module to application and a reverse one from
 * application id to module. Every public method resolves its module through that cache before it
 * reads or writes access rights rows, which always have entity type Application. A module with no
 * matching application is treated as having no access: reads return empty results and writes are
 * skipped.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.Auth
{
    public sealed class ModuleAccessService : IModuleAccessService
    {
        private readonly IApplicationRepository _applicationRepository;
        private readonly IUserAccessRightsRepository _userAccessRightsRepository;
        private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
        private readonly IRoleService _roleService;
        private readonly IUserRepository _userRepository;
        private readonly ILogger _logger;

        /// <summary>
        /// Lazily filled cache from module to application. Null until Init runs, and once filled it
        /// is never reloaded, so applications added to the repository later are not seen by this
        /// instance.
        /// </summary>
        private Dictionary<Modules, Application> _moduleApplication;
        private Dictionary<Modules, Application> ModuleApplication
        {
            get
            {
                Init();

                return _moduleApplication;
            }
        }

        /// <summary>
        /// Reverse of the module cache, keyed by application id, so a right's EntityId can be
        /// turned back into a module.
        /// </summary>
        private Dictionary<int, Modules> _applicationModuleMapping;
        private Dictionary<int, Modules> ApplicationModuleMapping
        {
            get
            {
                Init();

                return _applicationModuleMapping;
            }
        }

        /// <summary>
        /// Serialises the first load in Init so only one caller builds the dictionaries.
        /// </summary>
        private readonly object _sync = new();

        public ModuleAccessService(IApplicationRepository applicationRepository,
                                   IUserAccessRightsRepository userAccessRightsRepository,
                                   IRoleAccessRightsRepository roleAccessRightsRepository,
                                   IRoleService roleService,
                                   IUserRepository userRepository,
                                   ILoggerFactory loggerFactory)
        {
            _applicationRepository = applicationRepository;
            _userAccessRightsRepository = userAccessRightsRepository;
            _roleAccessRightsRepository = roleAccessRightsRepository;
            _roleService = roleService;
            _userRepository = userRepository;
            _logger = loggerFactory.CreateLogger<ModuleAccessService>();
        }

        /// <summary>
        /// Uses double-checked locking: the outer check avoids taking the lock once loaded, and the
        /// inner check stops a second waiting thread from rebuilding. If GetAll or a dictionary Add
        /// throws, the field stays null and the next access tries the whole load again.
        /// </summary>
        private void Init()
        {
            if (_moduleApplication == null)
            {
                lock (_sync)
                {
                    if (_moduleApplication == null)
                    {
                        var dict = new Dictionary<Modules, Application>();

                        // Two applications whose keys match after lower-casing, such as "Mail" and
                        // "mail", make dict.Add throw on the second one and abort the load.
                        var applications = _applicationRepository.GetAll();
                        foreach (var app in applications)
                        {
                            // Keys are compared in lower case, so "Mail" and "mail" both map to
                            // Modules.Mail. Applications with other keys are skipped and never
                            // appear in either dictionary.
                            switch (app.Key.ToLowerInvariantLocal())
                            {
                                case "calendar":
                                    dict.Add(Modules.Calendar, app);
                                    break;
                                case "mail":
                                    dict.Add(Modules.Mail, app);
                                    break;
                                case "payments":
                                    dict.Add(Modules.Payments, app);
                                    break;
                                case "draw":
                                    dict.Add(Modules.Draw, app);
                                    break;
                                case "contacts":
                                    dict.Add(Modules.Contacts, app);
                                    break;
                                case "projects":
                                    dict.Add(Modules.Projects, app);
                                    break;
                                case "pages":
                                    dict.Add(Modules.Pages, app);
                                    break;
                                case "forms":
                                    dict.Add(Modules.Forms, app);
                                    break;
                            }
                        }

                        var copy = new Dictionary<int, Modules>(dict.Count);
                        foreach (var item in dict)
                        {
                            copy.Add(item.Value.Id, item.Key);
                        }

                        // The reverse map is stored before the forward map because the null checks
                        // look only at _moduleApplication. Reversing these two assignments would
                        // let another caller pass the check and then read a null reverse map.
                        _applicationModuleMapping = copy;
                        _moduleApplication = dict;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one guest right per id, then returns the users found for those ids, including ids
        /// that already had access. A null user is stored as owner 0.
        /// </summary>
        public IEnumerable<User> AddUsersAccess(Modules module, ICollection<long> ids, User user)
        {
            // Reuses the collection if it is already an array; otherwise it is copied so it is
            // enumerated only once.
            var idsArray = ids as long[] ?? [.. ids];
            if (!idsArray.FastAny() || !TryGetApplication(module, out var app))
            {
                return Array.Empty<User>();
            }

            _userAccessRightsRepository.Save([.. idsArray.Select(x => new UserAccessRight()
            {
                EntityId = app.Id,
                Type = AccessType.Guest,
                EntityType = (int)EntityTypes.Application,
                PrincipalId = x,
                OwnerId = user?.Id ?? 0L
            })]);

            // Only ids that the user repository finds produce a User, so the result can be shorter
            // than ids.
            return _userRepository.GetByIds([.. idsArray]);
        }

        public IEnumerable<Role> AddRolesAccess(Modules module, ICollection<long> ids, User user)
        {
            var idsArray = ids as long[] ?? [.. ids];
            if (!idsArray.FastAny() || !TryGetApplication(module, out var app))
            {
                return Array.Empty<Role>();
            }

            // All rows are built first and saved in a single call.
            _roleAccessRightsRepository.Save([.. idsArray.Select(x => new RoleAccessRight()
            {
                EntityId = app.Id,
                Type = AccessType.Guest,
                EntityType = (int)EntityTypes.Application,
                PrincipalId = x,
                OwnerId = user?.Id ?? 0L
            })]);

            // This sequence is lazy: GetRole runs for each id every time the caller enumerates it,
            // and ids that find no role are not filtered out.
            return idsArray.Select(x => _roleService.GetRole(x));
        }

        /// <summary>
        /// Builds one row for each pair of mapped module and id and saves them together. For
        /// example, two mapped modules and three role ids give six rows. Unmapped modules add
        /// nothing.
        /// </summary>
        public IEnumerable<Role> AddRolesAccess(ICollection<Modules> module, ICollection<long> ids, User user)
        {
            // A null module collection throws, but this check comes after nothing else, so it
            // fires even when ids is empty.
            ArgumentNullException.ThrowIfNull(module, nameof(module));

            // Empty ids return before any module is looked up, so the cache is not loaded on this
            // path.
            if (!ids.FastAny())
            {
                return Array.Empty<Role>();
            }

            var entities = new List<RoleAccessRight>();

            foreach (var item in module)
            {
                if (TryGetApplication(item, out var app))
                {
                    entities.AddRange(ids.Select(roleId => new RoleAccessRight()
                    {
                        EntityId = app.Id,
                        Type = AccessType.Guest,
                        EntityType = (int)EntityTypes.Application,
                        PrincipalId = roleId,
                        OwnerId = user?.Id ?? 0L
                    }));
                }
            }

            // Skips the save when no module in the collection had an application.
            if (entities.FastAny())
            {
                _roleAccessRightsRepository.Save(entities);
            }

            // Returns the roles even when nothing was saved, and leaves out ids for which GetRole
            // returns null.
            return ids.Select(x => _roleService.GetRole(x)).Where(x => x != null);
        }

        public IEnumerable<User> GetUsers(Modules module, long? customerId)
        {
            var hasApp = TryGetApplication(module, out var app);
            if (!hasApp)
            {
                return Array.Empty<User>();
            }

            // Lists every principal that holds a user right on the application. The customer
            // filter is applied only after the users are loaded.
            var userIds = _userAccessRightsRepository.Get(EntityTypes.Application, app.Id).Select(x => x.PrincipalId).ToList();
            if (!userIds.FastAny())
            {
                return Array.Empty<User>();
            }

            var users = _userRepository.GetByIds(userIds);

            if (customerId == null)
            {
                return users;
            }

            // With a customer id, only users with that exact CustomerId are kept. The filter is
            // lazy over the fetched users.
            return users.Where(x => x.CustomerId == customerId.Value);
        }

        public IEnumerable<Role> GetRoles(Modules module, long? customerId)
        {
            var hasApp = TryGetApplication(module, out var app);
            if (!hasApp)
            {
                return Array.Empty<Role>();
            }

            var roleIds = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Application, app.Id).Select(x => x.PrincipalId).ToList();
            if (!roleIds.FastAny())
            {
                return Array.Empty<Role>();
            }

            // Lazy: roles are fetched again on each enumeration, and ids with no role are dropped.
            var roles = roleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null);

            if (customerId == null)
            {
                return roles;
            }

            // Roles with no CustomerId are excluded whenever a customer id is given, but they are
            // kept when customerId is null.
            return roles.Where(x => x.CustomerId.HasValue && x.CustomerId.Value == customerId.Value);
        }

        /// <summary>
        /// Reads through the ModuleApplication property, so the first call of any public method
        /// that gets here triggers Init.
        /// </summary>
        private bool TryGetApplication(Modules module, out Application app)
        {
            if (ModuleApplication.TryGetValue(module, out Application result))
            {
                app = result;
                return true;
            }

            app = null;

            return false;
        }

        public void DeleteUsersAccess(Modules module, ICollection<long> ids)
        {
            // Empty ids return before the cache is touched. An unmapped module makes the call a
            // silent no-op.
            if (!ids.FastAny())
            {
                return;
            }

            var hasApp = TryGetApplication(module, out var app);
            if (hasApp)
            {
                _userAccessRightsRepository.Delete(EntityTypes.Application, app.Id, ids);
            }
        }

        public void DeleteRolesAccess(Modules module, ICollection<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var hasApp = TryGetApplication(module, out var app);
            if (hasApp)
            {
                _roleAccessRightsRepository.Delete(EntityTypes.Application, app.Id, ids);
            }
        }

        public IEnumerable<Modules> GetUserAccess(long userId)
        {
            var ids = new List<long> { userId };
            // Looks up a single user by wrapping the id in a one-element list.
            var user = _userRepository.GetByIds(ids).FirstOrDefault();
            if (user == null)
            {
                _logger.LogWarning("Can't find user {UserId} for get rights", userId);

                // A missing user gets an empty list, not even the default modules that the User
                // overload always adds.
                return new List<Modules>(0);
            }

            return GetUserAccess(user);
        }

        public IEnumerable<Modules> GetUserAccess(User user)
        {
            // Timer and Disk are added without any rights check, so every known user gets them.
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var userId = user.Id;
            //Default available modules;
            var result = new List<Modules>
            {
                Modules.Timer,
                Modules.Disk
            };

            // Gathers the applications for the eight modules that need an explicit right. Modules
            // whose applications did not load are left out here and so can never be granted.
            var availableApp = new List<Application>();

            if (TryGetApplication(Modules.Payments, out var payments))
            {
                availableApp.Add(payments);
            }

            if (TryGetApplication(Modules.Mail, out var mails))
            {
                availableApp.Add(mails);
            }

            if (TryGetApplication(Modules.Calendar, out var calendars))
            {
                availableApp.Add(calendars);
            }

            if (TryGetApplication(Modules.Draw, out var drawings))
            {
                availableApp.Add(drawings);
            }

            if (TryGetApplication(Modules.Contacts, out var contacts))
            {
                availableApp.Add(contacts);
            }

            if (TryGetApplication(Modules.Projects, out var projects))
            {
                availableApp.Add(projects);
            }

            if (TryGetApplication(Modules.Pages, out var pages))
            {
                availableApp.Add(pages);
            }

            if (TryGetApplication(Modules.Forms, out var forms))
            {
                availableApp.Add(forms);
            }

            // Roles are reloaded from the role service only when the user already carries some.
            // The passed User object is changed in place, and a user with an empty role list keeps
            // it empty.
            if (user.Roles.FastAny())
            {
                user.Roles = _roleService.GetByUser(user, true).ToList();
            }

            var roleIds = user.Roles.Select(x => x.Id).ToList();
            // Fetches rights held directly by the user or through any of the user's roles in one
            // query. The call blocks on the async result.
            var rightEntities = _userAccessRightsRepository.GetCommonByUserAsync([userId], roleIds, EntityTypes.Application).Result;

            // Copies the result to an array because it is scanned once for the log line and again
            // for each application.
            var rightEntitiesArray = rightEntities as CommonAccessRight[] ?? [.. rightEntities];

            if (_logger.IsEnabled(LogLevel.Information))
            {
                var rightEntitiesString = string.Join(" ,",
                                                      rightEntitiesArray.Select(x =>
                                                                                (string)$"{x.PrincipalId} {x.EntityId} {x.EntityType} {x.Kind}"));

                _logger.LogInformation("UserId: {UserId} \nRights: {Join}\n", userId, rightEntitiesString);
            }


            foreach (var application in availableApp)
            {
                // A right of any kind on the application's id grants the module. For example, if
                // the Mail application has Id 7 and one role right has EntityId 7, the result
                // becomes Timer, Disk, Mail.
                if (rightEntitiesArray.Any(x => x.EntityId == application.Id))
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("UserId: {UserId} has rigths {ApplicationId} {ApplicationKey} by user",
                                               userId,
                                               application.Id,
                                               application.Key);
                    }

                    // This indexer cannot miss, because availableApp holds only applications taken
                    // from the same cache that built this reverse map.
                    result.Add(ApplicationModuleMapping[application.Id]);
                }
            }

            // Distinct removes repeated modules, and the sequence is evaluated lazily over the
            // finished list.
            return result.Distinct();
        }

        /// <summary>
        /// Unlike GetUserAccess, this finds the application by key straight from the repository
        /// without the cache, and it checks only rights held by the user, not by roles.
        /// </summary>
        private bool HasRightsByApp(long userId, string appKey)
        {
            var application = _applicationRepository.Find(appKey);
            if (application == null)
            {
                return false;
            }

            return _userAccessRightsRepository.GetByUser([userId], EntityTypes.Application).Any(x => x.EntityId == application.Id);
        }
    }
}
