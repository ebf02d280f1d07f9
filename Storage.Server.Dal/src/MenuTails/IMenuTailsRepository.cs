/*
 * Contract for the menu tails of a customer: upsert, delete, ordering, lookup by id or by
 * customer, and module URLs.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Server.Dal.MenuTails;

/// <summary>
/// Menu tails of an organisation.
/// </summary>
public interface IMenuTailsRepository
{
    MenuTail Upsert(MenuTail tail);

    MenuTail AddDefaultModuleMenuTail(MenuTail tail);

    void Delete(long id);

    void SetOrder(IEnumerable<MenuTailOrder> orders);

    /// <summary>
    /// Leaving modules null uses the parameter's default.
    /// </summary>
    List<MenuTail> GetTails(long customerId, List<Modules> modules = null);

    MenuTail GetTailById(long id);

    void SetModuleUrl(Modules module, string url);
}
