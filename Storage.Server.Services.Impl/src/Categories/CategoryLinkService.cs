/*
 * Links categories to documents, directories and other entities and removes those links, checking
 * permissions before each change. Assigning and removing one link both resolve the category first,
 * then run the same private check: write access to the target entity, then the category rules,
 * with admin status and category rights looked up here. Links are stored through the link
 * repository, and each change to a non-User category is recorded as a user action. Removing all
 * links of an entity needs only write rights on it and records no action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Categories;

public sealed class CategoryLinkService : ICategoryLinkService
{
    private readonly ICategoryRepository _categoryRepository;
    private readonly ICategoryEntityLinkRepository _categoryEntityLinkRepository;
    private readonly ICustomersService _customersService;
    private readonly IDocumentService _documentService;
    private readonly IDirectoryService _directoryService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly IUserActionService _userActionService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

    public CategoryLinkService(ICategoryRepository categoryRepository,
        ICategoryEntityLinkRepository categoryEntityLinkRepository,
        ICustomersService customersService,
        IDocumentService documentService,
        IAccessRightsService accessRightsService,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        IUserActionService userActionService,
        IDocumentDirectoryRepository documentDirectoryRepository,
        IDirectoryService directoryService)
    {
        _categoryRepository = categoryRepository;
        _categoryEntityLinkRepository = categoryEntityLinkRepository;
        _customersService = customersService;
        _documentService = documentService;
        _accessRightsService = accessRightsService;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _userActionService = userActionService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _directoryService = directoryService;
    }

    /// <summary>
    /// Rejects bad input before any lookup: entityId must be positive and entityType not None, or
    /// the call fails with NotAcceptable; a missing category gives NotFound.
    /// </summary>
    public void AssignCategory(long categoryId, long entityId, EntityTypes entityType, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (entityId < 1 || entityType == EntityTypes.None)
            throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");

        var category = _categoryRepository.Get([categoryId])?.FirstOrDefault();
        if (category == null)
            throw new ApiException(ApiStatusCode.NotFound,
                $"Category with id {categoryId} was not found");
        if (!CanAssignCategory(category, entityId, entityType, user))
            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"User does not have permission to assign category {categoryId}");

        // Assigning an existing link does nothing, so repeated calls succeed without reaching the
        // limit or writing a second user action.
        var link = _categoryEntityLinkRepository.Get(categoryId, entityId, entityType);
        if (link != null)
            return;

        // The cap counts the entity's current links across all categories: with 19 the new link
        // makes 20, and with 20 the call fails.
        var countLinks = _categoryEntityLinkRepository.GetByEntities([entityId], entityType).Count;
        if (countLinks >= 20)
            throw new ApiException(ApiStatusCode.NotAcceptable,
                "An entity cannot have more than 20 categories");


        var linkForSave = new CategoryEntityLink
        {
            CategoryId = categoryId,
            EntityId = entityId,
            EntityType = entityType,
            OwnerId = user.Id
        };
        _categoryEntityLinkRepository.Save(linkForSave);

        // Only Admin and System category changes are recorded; personal User categories leave no
        // user action.
        if (category.Type != CategoryType.User)
        {
            var data = new UserActionData
            {
                Date = DateTime.UtcNow,
                EntityType = entityType,
                EntityId = entityId,
                Type = UserActionType.AssignCategory,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = new AssignCategoryUserActionJson
                {
                    Context = user?.ApiContext,
                    CategoryId = category.Id,
                    CategoryName = category.Name,
                    EntityId = entityId,
                    EntityType = entityType
                }
            };
            _userActionService.Save([data]);
        }
    }

    /// <summary>
    /// Serves both assigning and removing, so unassigning needs the same rights as assigning. Some
    /// entity types throw instead of returning false, which gives the caller a specific message.
    /// </summary>
    private bool CanAssignCategory(Category category, long entityId, EntityTypes entityTypes, User user)
    {
        switch (entityTypes)
        {
            case EntityTypes.Category:
                throw new ApiException(ApiStatusCode.NotAcceptable,
                    "Setting a category to itself is not allowed");
            // When the rights check yields no document the answer is false; shortcut-type
            // documents are refused outright.
            case EntityTypes.Document:
            {
                var document =
                    _documentService.CheckRightsToDirectory(entityId, user, AccessType.Write);
                if (document == null)
                    return false;
                if (document.Type.IsLabel())
                    throw new ApiException(ApiStatusCode.NotAcceptable,
                        "Setting a category to a shortcut is not allowed");
                break;
            }
            // Directories that carry a PatternId are treated as root directories and refused;
            // otherwise write access on the directory decides. Other entity types skip the entity
            // check and go straight to the category rules.
            case EntityTypes.Directory:
            {
                var directory = _documentDirectoryRepository.GetByIds([entityId]).FirstOrDefault();
                if (directory != null && (directory.PatternId != null))
                    throw new ApiException(ApiStatusCode.NotAcceptable,
                        "Setting a category to a root directory is not allowed");
                if (!_directoryService.HasRightsToDirectory(directory,
                        user, AccessType.Write))
                    return false;
                break;
            }
        }

        // User categories depend only on ownership, so no admin or rights lookups are made.
        if (category.Type == CategoryType.User)
            return CategoryAssignRules.CanAssign(category, user, isAdmin: false, hasRight: false);

        // isAdmin here only marks whether admin status must be looked up: it matters for Selected
        // and AdminsOnly, and for Admin categories of another customer. Example: an Admin category
        // with availability All in the user's own customer gives false, which skips the customer
        // lookup, and CanAssign still returns true.
        var isAdmin = category.AssignmentAvailability is CategoryAssignmentAvailability.Selected
                          or CategoryAssignmentAvailability.AdminsOnly
                      || category.Type == CategoryType.Admin &&
                      !(category.CustomerId == user.CustomerId);

        // Admin status is checked against the category's customer for Admin categories and against
        // the user's own customer for System ones.
        var customerId = category.Type == CategoryType.Admin ? category.CustomerId : user.CustomerId;

        var isCategoryCustomerAdmin = isAdmin && _customersService.IsAdmin(user, customerId);

        // Category access rights are queried only for WithRights, the only availability that reads
        // hasRight.
        // CategoryService.SaveRights grants the selected users and roles Read on the category,
        // and GetAvailable checks the same level.
        var hasRight = category.AssignmentAvailability == CategoryAssignmentAvailability.Selected &&
                       _accessRightsService.HasRights(category.Id, user, EntityTypes.Category,
                           AccessType.Read);
        // Both computed flags feed the shared rules: for a System category marked Selected,
        // hasRight alone decides unless the user is a super admin.
        return CategoryAssignRules.CanAssign(category, user, isCategoryCustomerAdmin, hasRight);
    }

    /// <summary>
    /// Removes every category link of the entity at once. Only write rights on the entity are
    /// checked, not the category rules, and no user action is recorded.
    /// </summary>
    public void RemoveLinkByEntity(long entityId, EntityTypes entityType, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var rights = _documentService.GetMaxRightsDocuments(user, entityId, entityType);

        if (rights == null || !rights.Value.HasRights(AccessType.Write))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable,
                "User does not have permission to unassign category");
        }

        _categoryEntityLinkRepository.RemoveByEntity(entityId, entityType);
    }

    /// <summary>
    /// Runs the assignment check before removing, so a user who can't assign a category can't
    /// unassign it either.
    /// </summary>
    public void RemoveLink(long categoryId, long entityId, EntityTypes entityType, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var category = _categoryRepository.Get([categoryId])?.FirstOrDefault();
        if (category == null)
            throw new ApiException(ApiStatusCode.NotFound,
                $"Category with id {categoryId} was not found");

        if (!CanAssignCategory(category, entityId, entityType, user))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"User does not have permission to unassign category {categoryId}");
        }

        // The recorded entry matches the assign case, with UnassignCategory as its type.
        _categoryEntityLinkRepository.Remove(categoryId, entityId, entityType);

        if (category.Type != CategoryType.User)
        {
            var data = new UserActionData
            {
                Date = DateTime.UtcNow,
                EntityType = entityType,
                EntityId = entityId,
                Type = UserActionType.UnassignCategory,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = new AssignCategoryUserActionJson
                {
                    Context = user?.ApiContext,
                    CategoryId = category.Id,
                    CategoryName = category.Name,
                    EntityId = entityId,
                    EntityType = entityType
                }
            };
            _userActionService.Save([data]);
        }
    }
}
