/*
 * Contract for short links and their aliases. Links are read per entity and user, and saved or
 * fetched-or-added. Alias uids can be filled in on a batch of links, resolved back, or turned into
 * a public URL.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.AccessRights
{
    public interface IShortLinkService
    {
        ICollection<ShortLink> GetByEntityId(long entityId, EntityTypes entityTypes, User user);
        ShortLink Save(ShortLink item, User user);
        ShortLink GetOrAdd(ShortLink item, User user);
        ShortLink GetOrAddAlias(LinkItem link, User user);
        /// <summary>
        /// contextLink and context are optional and default to null.
        /// </summary>
        LinkDataModel CreateLinkWithAlias(LinkItem link, User user, LinkItem contextLink = null, ApiContext context = null);
        void SaveLinkWithAlias(LinkItem link, User user);
        void PopulateAliases(ICollection<LinkItem> links);
        string GetPublicUrl(string uid);
        string ResolveAlias(string uid);
    }
}
