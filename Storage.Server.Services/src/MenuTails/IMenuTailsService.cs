/*
 * Contract for menu tails: listing them per customer or per user, reading one by id, upsert,
 * ordering, deletion, and reading, granting and revoking access.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.AccessRights;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.MenuTails.Entities;
using Storage.Server.Services.MenuTails.Dtos;
using Storage.Server.Services.MenuTails.Entities;

namespace Storage.Server.Services.MenuTails;

public interface IMenuTailsService
{
    /// <summary>
    /// includePayments defaults to false when omitted.
    /// </summary>
    List<MenuTailShortModel> GetTails(long customerId, bool includePayments = false);

    List<MenuTailShortModel> GetUserTails(User user);

    MenuTailModel GetTailById(long id);

    MenuTailModel Upsert(MenuTailModel tail);

    void SetTailsOrder(ICollection<MenuTailOrder> orders);

    void DeleteTail(long id);

    AccessRightsResponse GetGrantAccess(int id);

    /// <summary>
    /// Of the three access members, only GrantAccess takes the acting User.
    /// </summary>
    void GrantAccess(int id, GrantMenuTailAccessRequest request, User user);

    void RevokeAccess(long id, RevokeMenuTailAccessRequest request);
}
