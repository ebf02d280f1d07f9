/*
 * Pure permission rules for categories. Given a category, the acting user and two flags the caller
 * works out, it decides whether the user may link the category to an entity and whether they may
 * manage the category's rights. It holds no state and does no lookups, so callers must resolve
 * admin status and category access rights before calling.
 */
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Categories;

public static class CategoryAssignRules
{
    public static bool CanAssign(Category category, User user, bool isAdmin, bool hasRight)
    {
        if (category == null || user == null)
            return false;

        switch (category.Type)
        {
            case CategoryType.User:
                return category.OwnerId == user.Id;

            case CategoryType.Admin:
                if (category.CustomerId != user.CustomerId && !isAdmin)
                    return false;
                return category.AssignmentAvailability switch
                {
                    CategoryAssignmentAvailability.All => true,
                    CategoryAssignmentAvailability.Selected => isAdmin || hasRight,
                    CategoryAssignmentAvailability.AdminsOnly => isAdmin,
                    _ => false
                };

            case CategoryType.System:
                if (category.AssignmentAvailability == CategoryAssignmentAvailability.SystemOnly)
                    return false;

                // Super admins skip the availability checks below. For a System category marked
                // Selected, a super admin passes while a plain admin still needs hasRight.
                if (user.IsSuperAdmin())
                    return true;

                return category.AssignmentAvailability switch
                {
                    CategoryAssignmentAvailability.All => true,
                    CategoryAssignmentAvailability.Selected => hasRight,
                    CategoryAssignmentAvailability.AdminsOnly => isAdmin,
                    _ => false
                };

            default:
                return false;
        }
    }

    public static bool CanManageRights(Category category, User user, bool isCategoryCustomerAdmin)
    {
        if (category == null || user == null)
            return false;

        // User categories and any unknown type never have manageable rights.
        return category.Type switch
        {
            CategoryType.System => user.IsSuperAdmin(),
            CategoryType.Admin => isCategoryCustomerAdmin,
            _ => false
        };
    }
}
