/*
 * Manages categories for a storage server: it validates and saves category definitions, checks who
 * may see, assign or delete them, and maintains the principals allowed to assign restricted
 * categories. The three category types follow different rules: System categories are read-only
 * here, Admin categories belong to a customer and need that customer's administrator, and User
 * categories belong to their owner. Most public methods take the calling user and throw
 * ApiException on the first failed check, before anything is written. Changes to Admin categories
 * are also recorded through the user action service. Entity links, access rights and audit records
 * are written after the category repository call.
 */
using System.Text.RegularExpressions;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Bsa.Msa.Common.Helpers;

namespace Storage.Server.Services.Impl.Categories
{
    /// <summary>
    /// Holds no mutable state of its own; every call reads fresh data from the injected
    /// repositories and services, so concurrent calls only share the static compiled colour
    /// pattern.
    /// </summary>
    public sealed class CategoryService : ICategoryService
    {
        /// <summary>
        /// Accepts a hash followed by exactly 3, 4, 6 or 8 hex digits, so "#abc", "#abcd",
        /// "#a1b2c3" and "#a1b2c3ff" match while "#abcde" or "abc" do not. The 100 ms timeout makes
        /// a slow match throw RegexMatchTimeoutException instead of blocking.
        /// </summary>
        private static readonly Regex ColorRegex = new("^#(?:[0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        private readonly ICategoryRepository _categoryRepository;
        private readonly ICategoryEntityLinkRepository _categoryEntityLinkRepository;
        private readonly ICustomersService _customersService;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IUserActionService _userActionService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryAccessRightService _directoryAccessRightService;
        private readonly IDocumentAccessRightService _documentAccessRightService;
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;

        public CategoryService(
            ICategoryRepository categoryRepository,
            ICategoryEntityLinkRepository categoryEntityLinkRepository,
            ICustomersService customersService,
            IAccessRightsService accessRightsService,
            IUserActionService userActionService,
            IDocumentRepository documentRepository,
            IDirectoryAccessRightService directoryAccessRightService,
            IDocumentAccessRightService documentAccessRightService,
            IUserRepository userRepository,
            IRoleRepository roleRepository)
        {
            _categoryRepository = categoryRepository;
            _categoryEntityLinkRepository = categoryEntityLinkRepository;
            _customersService = customersService;
            _accessRightsService = accessRightsService;
            _userActionService = userActionService;
            _documentRepository = documentRepository;
            _directoryAccessRightService = directoryAccessRightService;
            _documentAccessRightService = documentAccessRightService;
            _userRepository = userRepository;
            _roleRepository = roleRepository;
        }

        /// <summary>
        /// Creates the category when Id is 0 and updates it otherwise. Before saving, it trims and
        /// normalises the name, description and colour in place and fills CustomerId and OwnerId.
        /// It returns whatever the repository Save returns.
        /// </summary>
        public Category Save(Category item, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Type and existence are checked against the stored short record first, so the
            // per-type branches below can rely on the stored type matching the incoming one.
            var isCreate = item.Id == 0;
            if (!isCreate)
            {
                var existingShort = _categoryRepository.GetShorts(new List<long> { item.Id })?.FirstOrDefault();

                if (existingShort == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"The category {item.Id}  not found");
                }

                if (existingShort.Type != item.Type)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Changing a category's type is not allowed");
                }
            }

            switch (item.Type)
            {
                case CategoryType.System:
                    throw new ApiException(ApiStatusCode.NotAcceptable, "You are not allowed to create/change a category");
                case CategoryType.Admin:
                {
                    // A zero or negative CustomerId on the item means the caller's own customer,
                    // so an admin of customer 12 who sends CustomerId 0 saves into customer 12.
                    var customerId = item.CustomerId > 0 ? item.CustomerId : user.CustomerId;

                    if (!_customersService.IsAdmin(user, customerId))
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, "You are not allowed to create/change a category");
                    }

                    // On update the stored row must belong to the resolved customer. This also
                    // fails when the row is missing, because null never equals a long.
                    if (!isCreate)
                    {
                        var current = _categoryRepository.Get(new List<long> { item.Id })?.FirstOrDefault();
                        if (current?.CustomerId != customerId)
                        {
                            throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect customerId");
                        }
                    }

                    var name = item.Name?.Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51027, "Category name must be filled");
                    }

                    // The duplicate check is case-insensitive on trimmed names and skips the
                    // category's own Id. For example, an existing " Finance" blocks a new
                    // "finance" but not a rename of itself. A null list compares as not true, so
                    // it is treated as no conflict.
                    if (_categoryRepository.GetForPolicies(customerId)?.Any(category => category.Id != item.Id && string.Equals(category.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51027, "Category name already exists");
                    }

                    item.Name = name;
                    item.CustomerId = customerId;
                    break;
                }
                case CategoryType.User:
                {
                    // A missing row gives a null OwnerId, which never equals user.Id, so it throws
                    // here. That is why current.CustomerId below cannot be reached with a null
                    // current.
                    if (!isCreate)
                    {
                        var current = _categoryRepository.Get(new List<long> { item.Id })?.FirstOrDefault();

                        if (current?.OwnerId != user.Id)
                        {
                            throw new ApiException(ApiStatusCode.NotAcceptable, "You are not allowed to change a category");
                        }

                        // Personal categories keep their stored customer on update, and the
                        // customer check after the switch then compares that stored value with the
                        // caller's customer.
                        item.CustomerId = current.CustomerId;
                    }

                    var name = item.Name?.Trim();

                    if (string.IsNullOrEmpty(name))
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51027, "Category name must be filled");
                    }

                    // Uniqueness of personal names is checked only against the User-type
                    // categories the repository returns for this user with no customer filter, not
                    // against Admin or System names.
                    if (_categoryRepository.GetByType(CategoryType.User, null, user)?.Any(category => category.Id != item.Id && string.Equals(category.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51027, "Category name already exists");
                    }

                    item.Name = name;
                    // Ownership is always set to the caller, so a client cannot create or move a
                    // personal category under another user's id.
                    item.OwnerId = user.Id;
                    break;
                }
            }

            // Null description and colour become empty strings, and an empty colour skips the
            // pattern check, so clearing the colour is allowed.
            item.Description = item.Description?.Trim() ?? string.Empty;
            item.Color = item.Color?.Trim() ?? string.Empty;

            if (item.Color.Length > 0 && !ColorRegex.IsMatch(item.Color))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Category color must be a HEX color (#RGB or #RRGGBB)");
            }

            // System categories never reach this point because the switch throws for them. Admin
            // categories skip it because their customer was resolved and checked in their own
            // branch.
            if (item.Type != CategoryType.Admin)
            {
                if (item.Id == 0)
                {
                    item.CustomerId = user.CustomerId;
                }
                else if (item.CustomerId != user.CustomerId)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect customerId");
                }
            }

            var result = _categoryRepository.Save(item);

            // Only administrative categories are audited. EntityId is read from item after the
            // repository Save, not from result, and the action type records whether this was a
            // create or an update.
            if (item.Type == CategoryType.Admin)
            {
                _userActionService.Save(new List<UserActionData>
                {
                    new()
                    {
                        Date = DateTime.UtcNow,
                        EntityType = EntityTypes.Category,
                        EntityId = item.Id,
                        Type = isCreate ? UserActionType.CreateAdministrativeCategory : UserActionType.UpdateAdministrativeCategory,
                        UserId = user.Id,
                        CustomerId = user.CustomerId,
                        Obj = new AdministrativeCategoryUserActionJson
                        {
                            Context = user?.ApiContext,
                            Category = item
                        }
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Loads one category and returns it only if the user may see it. A missing category gives
        /// NotFound and a hidden one gives NotAcceptable.
        /// </summary>
        public Category Get(long id, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var item = _categoryRepository.Get(new List<long> { id })?.FirstOrDefault();

            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Category was not found");
            }

            // System categories are visible to everyone. Admin categories are visible to members
            // of the same customer or to an administrator of that customer. User categories are
            // visible only to their owner, and any other type is refused.
            var hasRights = item.Type switch
            {
                CategoryType.System => true,
                CategoryType.Admin => item.CustomerId == user.CustomerId || _customersService.IsAdmin(user, item.CustomerId),
                CategoryType.User => item.OwnerId == user.Id,
                _ => false
            };

            if (!hasRights)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have permission to category {id}");
            }

            return item;
        }

        /// <summary>
        /// Returns the categories of the user's customer that the user may assign, leaving the
        /// final decision for each category to CategoryAssignRules.CanAssign.
        /// </summary>
        public List<Category> GetAvailable(Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var categories = _categoryRepository.GetByType(null, user.CustomerId, user);

            // Only non-personal categories restricted to selected principals need a read-right
            // lookup. Those ids are checked in one batch, and the call is skipped when the list is
            // empty.
            var toCheck = categories
                .Where(x => x.Type != CategoryType.User && x.AssignmentAvailability == CategoryAssignmentAvailability.Selected)
                .Select(x => x.Id)
                .ToList();

            var withRights = toCheck.Count == 0
                ? new HashSet<long>()
                : _accessRightsService.HasRights(toCheck, user, EntityTypes.Category, AccessType.Read).ToHashSet();

            // The admin lookup is made only if some non-personal category is AdminsOnly or
            // Selected. Otherwise isAdmin stays false without calling the customers service.
            var canAdministerSystem = categories.Any(x => x.Type != CategoryType.User && (x.AssignmentAvailability == CategoryAssignmentAvailability.AdminsOnly || x.AssignmentAvailability == CategoryAssignmentAvailability.Selected));
            var isAdmin = canAdministerSystem && _customersService.IsAdmin(user, user.CustomerId);

            return categories
                .Where(x => CategoryAssignRules.CanAssign(x, user, isAdmin, withRights.Contains(x.Id)))
                .ToList();
        }

        /// <summary>
        /// Returns who may assign the category, as distinct user and role principals with names
        /// resolved in batches. Get performs the visibility check first.
        /// </summary>
        public CategoryRights GetRights(long id, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var category = Get(id, user);

            if (category.Type == CategoryType.User)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Personal category has no assignment rights");
            }

            var rights = _accessRightsService.GetRights(category.Id, EntityTypes.Category);

            var userIds = rights.Where(x => x.Kind == AccessRightKind.User).Select(x => x.PrincipalId).Distinct().ToList();
            var roleIds = rights.Where(x => x.Kind == AccessRightKind.Role).Select(x => x.PrincipalId).Distinct().ToList();

            // Each repository is called only when it has ids to resolve. An id with no matching
            // user or role keeps its entry but gets a null Name.
            var users = userIds.Count == 0 ? new List<Storage.Server.Contracts.Models.User>() : _userRepository.GetByIdsWithoutRoles(userIds);
            var roles = roleIds.Count == 0 ? new List<Role>() : _roleRepository.Get(roleIds);

            // CanEdit tells the client whether SaveRights would pass its permission check for this
            // same user.
            return new CategoryRights
            {
                CategoryId = category.Id,
                AssignmentAvailability = category.AssignmentAvailability,
                CanEdit = CanManageRights(category, user),
                Users = userIds.Select(x => new CategoryRightsPrincipal
                    {
                        Id = x,
                        Name = users.FirstOrDefault(u => u.Id == x)?.Name
                    })
                    .OrderBy(x => x.Name)
                    .ToList(),
                Roles = roleIds.Select(x => new CategoryRightsPrincipal
                    {
                        Id = x,
                        Name = roles.FirstOrDefault(r => r.Id == x)?.Name
                    })
                    .OrderBy(x => x.Name)
                    .ToList()
            };
        }

        /// <summary>
        /// Validates the request, then stores the assignment availability and grants Read access on
        /// the category to the chosen users and roles. It returns the rights as GetRights reads
        /// them afterwards.
        /// </summary>
        public CategoryRights SaveRights(long id, SaveCategoryRightsRequest request, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Empty request");
            }

            var category = _categoryRepository.Get(new List<long> { id })?.FirstOrDefault();

            if (category == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Category was not found");
            }

            if (!CanManageRights(category, user))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have permission to change assignment rights of category {id}");
            }

            if (category.Type == CategoryType.User)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Personal category has no assignment rights");
            }

            // The generic IsDefined rejects integers cast to the enum that name no member, for
            // example a raw value sent by a client that matches no defined availability.
            if (!Enum.IsDefined(request.AssignmentAvailability))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "Unknown assignment availability");
            }

            // SystemOnly is accepted only when the category type is Admin. Every other
            // non-personal type gets BadRequest for it.
            if (category.Type != CategoryType.Admin && request.AssignmentAvailability == CategoryAssignmentAvailability.SystemOnly)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027, "SystemOnly is allowed for system categories only");
            }

            // Zero, negative and repeated ids are dropped. For example, UserIds [0, 4, 4, -2]
            // becomes [4].
            var userIds = (request.UserIds ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
            var roleIds = (request.RoleIds ?? new List<long>()).Where(x => x > 0).Distinct().ToList();

            // Principals only matter for Selected availability. Any other value clears both lists,
            // so the grant calls below receive empty lists.
            if (request.AssignmentAvailability != CategoryAssignmentAvailability.Selected)
            {
                userIds.Clear();
                roleIds.Clear();
            }

            // Principals are validated before any write, so an unknown or foreign id leaves
            // availability and rights unchanged.
            ValidatePrincipals(category, userIds, roleIds);

            _categoryRepository.UpdateAssignmentAvailability(category.Id, request.AssignmentAvailability);
            _accessRightsService.GrantUserAccessToEntity(userIds, EntityTypes.Category, category.Id, AccessType.Read, user);
            _accessRightsService.GrantRoleAccessToEntity(roleIds, EntityTypes.Category, category.Id, AccessType.Read, user);

            // The in-memory category is updated first so the audit record carries the new
            // availability rather than the value read before the change.
            if (category.Type == CategoryType.Admin)
            {
                category.AssignmentAvailability = request.AssignmentAvailability;
                _userActionService.Save(new List<UserActionData>
                {
                    new()
                    {
                        Date = DateTime.UtcNow,
                        EntityType = EntityTypes.Category,
                        EntityId = category.Id,
                        Type = UserActionType.UpdateAdministrativeCategory,
                        UserId = user.Id,
                        CustomerId = user.CustomerId,
                        Obj = new AdministrativeCategoryUserActionJson { Context = user.ApiContext, Category = category }
                    }
                });
            }

            // Rereads the rights through GetRights, which repeats the read permission check and
            // rejects personal categories; personal categories are refused above before any write.
            return GetRights(category.Id, user);
        }

        /// <summary>
        /// The customer admin lookup is made only for Admin categories. For other types
        /// CategoryAssignRules.CanManageRights receives false as the admin flag.
        /// </summary>
        private bool CanManageRights(Category category, Storage.Server.Contracts.Models.User user)
        {
            var isAdmin = category.Type == CategoryType.Admin && _customersService.IsAdmin(user, category.CustomerId);
            return CategoryAssignRules.CanManageRights(category, user, isAdmin);
        }

        /// <summary>
        /// Throws unless every requested user and role exists, and for Admin categories also
        /// belongs to the category's customer. System categories only require the principals to
        /// exist.
        /// </summary>
        private void ValidatePrincipals(Category category, List<long> userIds, List<long> roleIds)
        {
            if (userIds.Count > 0)
            {
                var users = _userRepository.GetByIdsWithoutRoles(userIds);

                // The || short-circuits, so First runs only for ids that were found and cannot
                // throw. For example, with userIds [5, 7] and only user 5 returned, id 7 fails the
                // existence test and the request is rejected.
                if (userIds.Any(x => users.All(u => u.Id != x) || (category.Type == CategoryType.Admin && users.First(u => u.Id == x).CustomerId != category.CustomerId)))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51027, "Unknown users or users of another organization");
                }
            }

            if (roleIds.Count > 0)
            {
                var roles = _roleRepository.Get(roleIds);

                if (roleIds.Any(x => roles.All(r => r.Id != x) || (category.Type == CategoryType.Admin && roles.First(r => r.Id == x).CustomerId != category.CustomerId)))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51027, "Unknown groups or groups of another organization");
                }
            }
        }

        /// <summary>
        /// Lists categories of one type for the caller. Admin categories are limited to the
        /// caller's customer, User categories are passed with no customer filter, and any other
        /// type is refused.
        /// </summary>
        public List<Category> GetByType(CategoryType type, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            long? customerId = null;

            switch (type)
            {
                case CategoryType.Admin:
                    customerId = user.CustomerId;
                    break;
                case CategoryType.User:
                    _ = user.Id;
                    break;
                default:
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect category type");
            }

            return _categoryRepository.GetByType(type, customerId, user);
        }

        /// <summary>
        /// Returns one page of categories attached to a document, a directory or another entity.
        /// Size must be 1 to 100 and offset must not be negative. Access is checked with
        /// AccessType.None through HasRights.
        /// </summary>
        public EntityCategoryWebModel GetByEntity(long entityId, EntityTypes entityType, Storage.Server.Contracts.Models.User user, int size = 100, int offset = 0)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (size <= 0 || size > 100)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Size must be between 1 and 100");
            }

            if (offset < 0)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Offset must be greater than or equal to 0");
            }

            const AccessType accessType = AccessType.None;

            if (!HasRights(entityId, entityType, user, accessType))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have rights to {entityType} {entityId}");
            }

            // Documents are resolved to their containing directory, which is null when the
            // document short record is not found. A directory passes its own id, and other entity
            // types pass null.
            long? directoryId = entityType switch
            {
                EntityTypes.Document => _documentRepository.GetShortById(entityId)?.DirectoryId,
                EntityTypes.Directory => entityId,
                _ => null
            };

            // The page rows mix real categories with a row whose Id is 0 that carries the total
            // count. For example, rows {Id 0, TotalCount 42}, {Id 3} and {Id 8} give TotalCount 42
            // and two categories. Without that row the total is 0.
            var rows = _categoryRepository.GetByEntityPage(entityId, entityType, directoryId, offset, size);

            return new EntityCategoryWebModel
            {
                EntityId = entityId,
                EntityType = entityType,
                TotalCount = rows.FirstOrDefault(row => row.Id == 0)?.TotalCount ?? 0,
                Categories = rows
                    .Where(x => x.Id != 0)
                    .Select(y => new CategoryWebModel
                    {
                        Id = y.Id,
                        Name = y.Name,
                        Description = y.Description,
                        Type = y.Type,
                        Color = y.Color,
                        SourceFolderId = y.SourceFolderId
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Sends the rights check to the document or directory service for those types and to the
        /// general access rights service for any other entity type.
        /// </summary>
        private bool HasRights(long entityId, EntityTypes entityType, Storage.Server.Contracts.Models.User user, AccessType accessType)
        {
            return entityType switch
            {
                EntityTypes.Document => _documentAccessRightService.HasRights(entityId, user, accessType),
                EntityTypes.Directory => _directoryAccessRightService.HasRights(entityId, user, accessType),
                _ => _accessRightsService.HasRights(entityId, user, entityType, accessType)
            };
        }

        /// <summary>
        /// Links the categories attached to the source entity to the target entity of the same
        /// type, with the caller as link owner. It does nothing if the source has no links.
        /// </summary>
        public void CopyCategories(long fromEntityId, long toEntityId, EntityTypes entityType, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var links = _categoryEntityLinkRepository.GetByEntities(new List<long> { fromEntityId }, entityType);

            if (!links.FastAny())
            {
                return;
            }

            var categoryIds = links.Select(x => x.CategoryId).Distinct().ToList();

            // Personal categories are copied only when the caller owns them, so another user's
            // private categories on the source are not carried over. System and Admin categories
            // are always copied.
            var categories = _categoryRepository.Get(categoryIds)
                ?.Where(x => x.Type != CategoryType.User || (x.Type == CategoryType.User && x.OwnerId == user.Id))?.ToList();

            if (categories == null)
            {
                categories = new List<Category>(0);
            }

            foreach (var category in categories)
            {
                _categoryEntityLinkRepository.Save(new CategoryEntityLink
                {
                    CategoryId = category.Id,
                    EntityId = toEntityId,
                    EntityType = entityType,
                    OwnerId = user.Id
                });
            }
        }

        /// <summary>
        /// Returns all policy categories of a customer, each with AssignmentRoles filled in.
        /// Categories that are not Selected get an empty list. Access rights are read once per
        /// Selected category, and role names are resolved in a single batch.
        /// </summary>
        public List<Category> GetForPolicies(long customerId)
        {
            if (customerId < 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "customerId must be filled");
            }

            var categories = _categoryRepository.GetForPolicies(customerId) ?? new List<Category>();

            var restrictedCategories = categories.Where(x => x.AssignmentAvailability == CategoryAssignmentAvailability.Selected).ToList();

            // ToDictionary needs distinct category ids from the repository, because a repeated id
            // would throw ArgumentException. Only role principals are kept, and user grants are
            // ignored here.
            var rolesByCategory = restrictedCategories.ToDictionary(
                category => category.Id,
                category => _accessRightsService.GetRights(category.Id, EntityTypes.Category)
                    .Where(r => r.Kind == AccessRightKind.Role)
                    .Select(r => r.PrincipalId)
                    .Distinct()
                    .ToList());

            var roleIds = rolesByCategory.Values.SelectMany(x => x).Distinct().ToList();
            var roles = roleIds.Count == 0 ? new List<Role>() : _roleRepository.Get(roleIds);

            foreach (var category in categories)
            {
                category.AssignmentRoles = rolesByCategory.TryGetValue(category.Id, out var ids)
                    ? ids.Select(id => new CategoryRightsPrincipal { Id = id, Name = roles.FirstOrDefault(r => r.Id == id)?.Name })
                        .OrderBy(x => x.Name)
                        .ToList()
                    : new List<CategoryRightsPrincipal>();
            }

            return categories;
        }

        /// <summary>
        /// Deletes the listed categories after checking every loaded one. The first forbidden
        /// category throws before any delete, so a mixed batch removes nothing.
        /// </summary>
        public void Remove(List<long> ids, Storage.Server.Contracts.Models.User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (!ids.FastAny())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Ids is null");
            }

            var userActionDataList = new List<UserActionData>(ids.Count);

            foreach (var item in _categoryRepository.Get(ids))
            {
                UserActionData userActionData;

                // System categories can never be deleted. Admin categories need an administrator
                // of their customer and are queued for auditing. Personal categories need the
                // caller to be the owner and are not audited.
                switch (item.Type)
                {
                    case CategoryType.System: throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have permission to category {item.Id}");
                    case CategoryType.Admin:
                    {
                        if (!_customersService.IsAdmin(user, item.CustomerId))
                        {
                            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have permission to category {item.Id}");
                        }

                        userActionData = new UserActionData
                        {
                            Date = DateTime.UtcNow,
                            EntityType = EntityTypes.Category,
                            EntityId = item.Id,
                            Type = UserActionType.DeleteAdministrativeCategory,
                            UserId = user.Id,
                            CustomerId = user.CustomerId,
                            Obj = new AdministrativeCategoryUserActionJson
                            {
                                Context = user?.ApiContext,
                                Category = item
                            }
                        };
                        userActionDataList.Add(userActionData);
                        break;
                    }
                    case CategoryType.User:
                    {
                        if (item.OwnerId != user.Id)
                        {
                            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have permission to category {item.Id}");
                        }

                        break;
                    }
                }
            }

            // Removal happens in this order: categories, then their entity links, then their
            // access rights. Each call receives the full ids list as given.
            _categoryRepository.Remove(ids);
            _categoryEntityLinkRepository.RemoveById(ids);

            _accessRightsService.DeleteEntityAccessRights(EntityTypes.Category, ids);

            // Audit records are written only after the deletes and only when at least one Admin
            // category was in the batch.
            if (userActionDataList.Count > 0)
            {
                _userActionService.Save(userActionDataList);
            }
        }
    }
}
