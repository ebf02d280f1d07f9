using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Short aliases of shared links. An alias of a link is a short link whose entity is the link itself
    /// (EntityType SharedLink, EntityId the link id), the pairing the external-link statistics read; its Url is
    /// the link's standard address, and its public address resolves through ShortLinkController.
    /// </summary>
    public sealed class ShortLinkService : IShortLinkService
    {
        private const int UidLength = 8;
        private const int MaxUidAttempts = 5;
        private const string UidAlphabet = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const string ResolveRoute = "/api/v1/ShortLink/";

        private readonly IShortLinkRepository _shortLinkRepository;
        private readonly ILinkService _linkService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        public ShortLinkService(
            IShortLinkRepository shortLinkRepository,
            ILinkService linkService,
            ILinkItemRepository linkItemRepository,
            IMessageSettingsService messageSettingsService)
        {
            _shortLinkRepository = shortLinkRepository;
            _linkService = linkService;
            _linkItemRepository = linkItemRepository;
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// The short links of an entity.
        /// </summary>
        public ICollection<ShortLink> GetByEntityId(long entityId, EntityTypes entityTypes, User user)
        {
            return _shortLinkRepository.GetById(entityId, entityTypes).ToList();
        }

        /// <summary>
        /// Adds a short link (a free uid is drawn when none is given) or changes the address of a stored one.
        /// </summary>
        public ShortLink Save(ShortLink item, User user)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(user);

            if (string.IsNullOrWhiteSpace(item.Url))
                throw new ApiException(ApiStatusCode.BadRequest, "Url must be filled.");

            item.UserId = user.Id;

            if (item.Id > 0)
            {
                var stored = _shortLinkRepository.GetByTechnicalId(item.Id);
                if (stored == null)
                    throw new ApiException(ApiStatusCode.NotFound, $"Short link with id {item.Id} not found.");

                return _shortLinkRepository.Save(item);
            }

            if (!string.IsNullOrWhiteSpace(item.Uid))
            {
                // A uid chosen by the caller must be free: the repository answers null for a taken one.
                return _shortLinkRepository.Save(item)
                    ?? throw new ApiException(ApiStatusCode.Forbidden409, $"Short link \"{item.Uid}\" already exists.");
            }

            return InsertWithNewUid(item);
        }

        /// <summary>
        /// The short link with the item's uid (or, without one, its address), added when there is none.
        /// </summary>
        public ShortLink GetOrAdd(ShortLink item, User user)
        {
            ArgumentNullException.ThrowIfNull(item);

            var existing = !string.IsNullOrWhiteSpace(item.Uid)
                ? _shortLinkRepository.GetByUid(item.Uid)
                : string.IsNullOrWhiteSpace(item.Url) ? null : _shortLinkRepository.GetByUrl(item.Url);

            return existing ?? Save(item, user);
        }

        /// <summary>
        /// The alias of a stored link, added when the link has none; the link's ShortUid and ShortUrl are filled.
        /// </summary>
        public ShortLink GetOrAddAlias(LinkItem link, User user)
        {
            ArgumentNullException.ThrowIfNull(link);

            var alias = GetOrAddAlias(link, user, out _);
            FillAlias(link, alias);
            return alias;
        }

        /// <summary>
        /// Creates the link through the link service and gives it an alias; the answer carries both addresses.
        /// </summary>
        public LinkDataModel CreateLinkWithAlias(LinkItem link, User user, LinkItem contextLink = null, ApiContext context = null)
        {
            ArgumentNullException.ThrowIfNull(link);

            var result = _linkService.CreateLink(link, user, contextLink, context);
            var alias = GetOrAddAlias(link, user);

            result.ShortUid = alias.Uid;
            result.ShortUrl = link.ShortUrl;
            return result;
        }

        /// <summary>
        /// Saves a changed link and keeps its alias pointing at the link's current standard address.
        /// </summary>
        public void SaveLinkWithAlias(LinkItem link, User user)
        {
            ArgumentNullException.ThrowIfNull(link);

            var saved = _linkItemRepository.Save(link) ?? link;
            if (saved.Id > 0)
                link.Id = saved.Id;

            var alias = GetOrAddAlias(link, user, out var targetUrl);
            if (!string.Equals(alias.Url, targetUrl, StringComparison.Ordinal))
            {
                alias.Url = targetUrl;
                _shortLinkRepository.Save(alias);
            }

            FillAlias(link, alias);
        }

        /// <summary>
        /// Fills ShortUid and ShortUrl of the links that have an alias, with one query.
        /// </summary>
        public void PopulateAliases(ICollection<LinkItem> links)
        {
            if (links == null || links.Count == 0)
                return;

            var ids = links.Where(link => link != null && link.Id > 0).Select(link => link.Id).Distinct().ToList();
            if (ids.Count == 0)
                return;

            var aliases = _shortLinkRepository.GetByEntityIds(EntityTypes.SharedLink, ids)
                .GroupBy(alias => alias.EntityId)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var link in links)
            {
                if (link != null && aliases.TryGetValue(link.Id, out var alias))
                    FillAlias(link, alias);
            }
        }

        /// <summary>
        /// The public address of a short link: the anonymous resolve route of ShortLinkController on the site.
        /// </summary>
        public string GetPublicUrl(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return null;

            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) ?? string.Empty;
            return $"{siteUrl.TrimEnd('/')}{ResolveRoute}{Uri.EscapeDataString(uid)}";
        }

        /// <summary>
        /// The address a short uid stands for, or null when there is none.
        /// </summary>
        public string ResolveAlias(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
                return null;

            return _shortLinkRepository.GetByUid(uid)?.Url;
        }

        /// <summary>
        /// The stored alias of the link, or a new one pointing at the link's standard address (targetUrl).
        /// </summary>
        private ShortLink GetOrAddAlias(LinkItem link, User user, out string targetUrl)
        {
            if (link.Id <= 0)
                throw new ApiException(ApiStatusCode.BadRequest, "Link id can not be less than 1.");

            targetUrl = GetTargetUrl(link);
            var alias = _shortLinkRepository.GetById(link.Id, EntityTypes.SharedLink).FirstOrDefault();
            return alias ?? InsertWithNewUid(new ShortLink
            {
                EntityId = link.Id,
                EntityType = EntityTypes.SharedLink,
                UserId = user?.Id ?? link.UserId,
                Url = targetUrl
            });
        }

        private void FillAlias(LinkItem link, ShortLink alias)
        {
            link.ShortUid = alias.Uid;
            link.ShortUrl = GetPublicUrl(alias.Uid);
        }

        private string GetTargetUrl(LinkItem link)
        {
            var model = _linkService.GetMapLink(link);
            return string.IsNullOrEmpty(model.StandardUrl) ? model.Url : model.StandardUrl;
        }

        /// <summary>
        /// Inserts the item under a newly drawn uid; a taken uid (the repository answers null) is drawn again.
        /// </summary>
        private ShortLink InsertWithNewUid(ShortLink item)
        {
            for (var attempt = 0; attempt < MaxUidAttempts; attempt++)
            {
                item.Uid = RandomNumberGenerator.GetString(UidAlphabet, UidLength);
                var saved = _shortLinkRepository.Save(item);
                if (saved != null)
                    return saved;
            }

            throw new ApiException(ApiStatusCode.Conflict, "Could not find a free short link uid.");
        }
    }
}
