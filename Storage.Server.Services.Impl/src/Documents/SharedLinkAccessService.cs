/*
 * Resolves a shared-link UID to an access scope and records which password-protected links a
 * visitor has already unlocked. A link is accepted only while its lifetime lasts, its target
 * object exists and the target's hierarchy is not marked unavailable. Unlocked links go into an
 * encrypted cookie as pairs of link id and a SHA-256 key over the link's id, UID and password, so
 * changing any of those stops old cookie entries from matching. Later requests check a requested
 * entity against the request's own link first. For document and file links, directory links
 * unlocked earlier are checked next, and each is reloaded and rechecked before use. Every accepted
 * scope also passes the root-directory availability check, which throws AccessDenied rather than
 * returning a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Подтверждает внешние ссылки из secure-cookie без записи в БД.
    /// Cookie хранит только проверочный ключ и идентификаторы ссылок; публичные
    /// UID в cookie не попадают.
    /// </summary>
    public sealed class SharedLinkAccessService : ISharedLinkAccessService
    {
        /// <summary>
        /// At most this many unlocked links are kept in the cookie, and the oldest entries are
        /// dropped first.
        /// </summary>
        private const int MaxValidatedScopes = 24;
        /// <summary>
        /// Limit on the length of the encrypted cookie string. Entries are removed from the front,
        /// oldest first, until the string fits.
        /// </summary>
        private const int MaxEncryptedCookieLength = 3200;

        private readonly ILinkService _linkService;
        private readonly IDocumentService _documentService;
        private readonly IDirectoryService _directoryService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IDocumentHierarchyStateRepository _documentHierarchyStateRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly ILogger<SharedLinkAccessService> _logger;

        public SharedLinkAccessService(
            ILinkService linkService,
            IDocumentService documentService,
            IDirectoryService directoryService,
            ILinkItemRepository linkItemRepository,
            IDocumentHierarchyStateRepository documentHierarchyStateRepository,
            IDocumentRepository documentRepository,
            ILogger<SharedLinkAccessService> logger)
        {
            _linkService = linkService;
            _documentService = documentService;
            _directoryService = directoryService;
            _linkItemRepository = linkItemRepository;
            _documentHierarchyStateRepository = documentHierarchyStateRepository;
            _documentRepository = documentRepository;
            _logger = logger;
        }

        public SharedLinkAccessScope ResolveAccessScope(string uid)
        {
            // A null, empty or whitespace-only UID returns null without querying the link service.
            var normalizedUid = uid?.Trim();

            if (string.IsNullOrEmpty(normalizedUid))
            {
                return null;
            }

            var link = _linkService.GetLink(normalizedUid, null);

            return ResolveAccessScope(link);
        }

        public SharedLinkAccessScope ResolveAccessScope(LinkItem link)
        {
            var normalizedUid = link?.Uid?.Trim();

            // The UID is read before link may be set to null, so a rejected link can still be
            // logged by fingerprint.
            link = link != null && IsLifetimeActive(link) && IsObjectAvailable(link)
                ? link
                : null;

            if (link == null)
            {
                _logger.LogDebug(
                    "Внешняя ссылка не разрешена. UidFingerprint={UidFingerprint}",
                    GetUidFingerprint(normalizedUid));

                return null;
            }

            // An active link whose root directory is not available throws AccessDenied here
            // instead of returning null.
            EnsureMyDocumentsAccess(link.EntityType, link.EntityId);

            _logger.LogDebug(
                "Разрешён scope внешней ссылки. UidFingerprint={UidFingerprint};LinkId={LinkId};EntityType={EntityType};EntityId={EntityId}",
                GetUidFingerprint(normalizedUid),
                link.Id,
                link.EntityType,
                link.EntityId);

            return new SharedLinkAccessScope
            {
                NormalizedUid = normalizedUid,
                Link = link
            };
        }

        /// <summary>
        /// Returns whether the supplied password opens the link. A link with no password accepts
        /// anything. Otherwise either the plain password or its SHA-1 hash matches. The supplied
        /// value is upper-cased only for the hash comparison. A null password fails against a link
        /// that has one.
        /// </summary>
        public bool ValidatePassword(SharedLinkAccessScope scope, string password)
        {
            System.ArgumentNullException.ThrowIfNull(scope);

            var linkPassword = scope.Link?.Password;

            if (string.IsNullOrEmpty(linkPassword))
            {
                return true;
            }

            return linkPassword == password || StringHelper.GetSha1Hash(linkPassword) == password?.ToUpperInvariant();
        }

        /// <summary>
        /// Builds the new cookie value after a successful password check. A missing or unreadable
        /// current cookie starts from an empty list, and the entry for this link is always appended
        /// last.
        /// </summary>
        public string CreateValidatedCookieValue(SharedLinkAccessScope scope, string currentCookieValue)
        {
            System.ArgumentNullException.ThrowIfNull(scope);

            var state = ReadCookie(currentCookieValue);
            var validationKey = GetValidationKey(scope);

            // Any earlier entry for this link is removed, so re-entering a password moves the link
            // to the newest position with a freshly computed key.
            state.Scopes.RemoveAll(x => x.LinkId == scope.Link.Id);
            state.Scopes.Add(new ValidatedScope { LinkId = scope.Link.Id, ValidationKey = validationKey });

            // Drops broken entries and keeps the last entry per link id, in their original order.
            // Example: [A, B, A2] reversed is [A2, B, A], grouped and taking the first gives [A2,
            // B], and reversed again gives [B, A2].
            state.Scopes = state.Scopes
                .Where(x => x != null && x.LinkId > 0 && !string.IsNullOrEmpty(x.ValidationKey))
                .Reverse()
                .GroupBy(x => x.LinkId)
                .Select(x => x.First())
                .Reverse()
                .ToList();

            if (state.Scopes.Count > MaxValidatedScopes)
            {
                // Keeps the newest entries. For example, 30 entries skip the first 6 and leave 24.
                state.Scopes = state.Scopes
                    .Skip(state.Scopes.Count - MaxValidatedScopes)
                    .ToList();
            }

            var encryptedState = EncryptState(state);

            // Re-encrypts after each removal because the cipher length only becomes known after
            // encryption. The just-added entry sits at the end, so it is the last to be removed.
            while (encryptedState.Length > MaxEncryptedCookieLength && state.Scopes.Count > 0)
            {
                state.Scopes.RemoveAt(0);
                encryptedState = EncryptState(state);
            }

            _logger.LogDebug(
                "Scope внешней ссылки добавлен в подтверждённые. LinkId={LinkId};ScopeCount={ScopeCount};EncryptedLength={EncryptedLength}",
                scope.Link.Id,
                state.Scopes.Count,
                encryptedState.Length);

            return encryptedState;
        }

        /// <summary>
        /// Decides whether the requested entity is reachable through an unlocked link. A
        /// non-positive entity id or a scope without a link yields a result that is not validated.
        /// </summary>
        public SharedLinkAccessValidationResult ResolveValidatedScope(SharedLinkAccessValidationRequest request)
        {
            System.ArgumentNullException.ThrowIfNull(request);
            System.ArgumentNullException.ThrowIfNull(request.AccessScope);

            if (request.EntityId <= 0)
            {
                return new SharedLinkAccessValidationResult();
            }

            var accessScope = request.AccessScope;
            var validatedLink = accessScope.Link;

            if (validatedLink == null)
            {
                LogValidationResult(accessScope.Link, null, false);

                return new SharedLinkAccessValidationResult();
            }

            var state = ReadCookie(request.CookieValue);
            var preferredScope = CreateScope(accessScope.NormalizedUid, validatedLink);

            // The request's own link is tried first. A link without a password needs no cookie
            // entry here.
            if (IsConfirmed(preferredScope, state)
                && IsEntityInsideScope(preferredScope, request.EntityType, request.EntityId))
            {
                EnsureMyDocumentsAccess(request.EntityType, request.EntityId);

                LogValidationResult(validatedLink, preferredScope.Link, true);

                return new SharedLinkAccessValidationResult
                {
                    IsValidated = true,
                    ValidatedScope = preferredScope
                };
            }

            // Only document and file links fall back to directory links unlocked earlier, so
            // opening a folder link also covers a document link inside that folder.
            if (validatedLink.EntityType == EntityTypes.Document || validatedLink.EntityType == EntityTypes.File)
            {
                foreach (var validatedScope in state.Scopes)
                {
                    // The request's own link is reused when the cookie names it. Other ids are
                    // reloaded so that expiry and availability are checked again.
                    var candidateLink = validatedScope.LinkId == validatedLink.Id
                        ? validatedLink
                        : GetCurrentLink(validatedScope.LinkId);

                    // Only a directory scope can contain an entity other than its own target, so
                    // other link types are skipped.
                    if (candidateLink == null || candidateLink.EntityType != EntityTypes.Directory)
                    {
                        continue;
                    }

                    var candidateScope = CreateScope(candidateLink.Uid, candidateLink);

                    // The key is recomputed from the current link, so a changed password or UID
                    // makes the stored entry fail. Unlike IsConfirmed, a directory link without a
                    // password also needs a cookie entry here.
                    if (validatedScope.ValidationKey != GetValidationKey(candidateScope)
                        || !IsEntityInsideScope(candidateScope, request.EntityType, request.EntityId))
                    {
                        continue;
                    }

                    EnsureMyDocumentsAccess(request.EntityType, request.EntityId);

                    LogValidationResult(validatedLink, candidateLink, true);

                    return new SharedLinkAccessValidationResult
                    {
                        IsValidated = true,
                        ValidatedScope = candidateScope
                    };
                }
            }

            LogValidationResult(validatedLink, null, false);

            return new SharedLinkAccessValidationResult();
        }

        /// <summary>
        /// Collects the directory that roots the entity. For a directory this is the directory
        /// itself. For a document or file it is the holding document's directory, and an attachment
        /// id is looked up as a file id. If nothing is collected, for example for an unknown
        /// document, the method returns without checking.
        /// </summary>
        private void EnsureMyDocumentsAccess(EntityTypes entityType, long entityId)
        {
            var myDocumentRootIds = new List<long>();

            if (entityType == EntityTypes.Directory)
            {
                myDocumentRootIds.Add(entityId);
            }
            else if (entityType == EntityTypes.Document || entityType == EntityTypes.File)
            {
                var documentId = entityType == EntityTypes.File ? _documentRepository.GetDocumentIdByFileId(entityId) : entityId;
                var document = documentId == null ? null : _documentService.GetDocuments(new List<long> { documentId.Value }).FirstOrDefault();

                if (document != null)
                {
                    myDocumentRootIds.Add(document.DirectoryId);
                }
            }
            else if (entityType == EntityTypes.Attachment)
            {
                var documentByFileId = _documentRepository.GetDocumentIdsByFileIds(new List<long> { entityId });

                if (documentByFileId.TryGetValue(entityId, out var documentId) && documentId.HasValue)
                {
                    myDocumentRootIds.AddRange(_documentRepository
                        .GetShort(new List<long> { documentId.Value })
                        .Select(x => x.DirectoryId)
                        .Distinct());
                }
            }

            if (myDocumentRootIds.Count > 0)
            {
                var availableRootIds = _directoryService.GetAvailableDirectoryIds(myDocumentRootIds);

                // Passes when at least one collected root is among the available ids; otherwise it
                // throws the same NoRights error in every case.
                if (!myDocumentRootIds.Any(availableRootIds.Contains))
                {
                    // Для отсутствующего корня нужен тот же ответ, что и для существующего корня без доступа.
                    throw new ApiException(
                        ApiStatusCode.AccessDenied,
                        51006,
                        "NoRights");
                }
            }
        }

        /// <summary>
        /// Checks whether an entity falls within a link's scope. An exact type and id match is
        /// inside. A directory link covers nested directories and documents for which read rights
        /// through the link are confirmed. Other links match only on the same id. A document link
        /// and a file link count as the same kind of target, so a Document link 7 covers a File 7
        /// request.
        /// </summary>
        public bool IsEntityInsideScope(SharedLinkAccessScope scope, EntityTypes entityType, long entityId)
        {
            System.ArgumentNullException.ThrowIfNull(scope);

            if (entityId <= 0 || scope.Link == null)
            {
                return false;
            }

            bool isInside;

            if (scope.Link.EntityType == entityType && scope.Link.EntityId == entityId)
            {
                isInside = true;
            }
            else if (scope.Link.EntityType == EntityTypes.Directory)
            {
                if (entityType == EntityTypes.Directory)
                {
                    var hasFullRightsToDirectory =
                        _directoryService.HasRightToDirectory(scope.Link, entityId, AccessType.Read);

                    isInside = hasFullRightsToDirectory;
                }
                else if (entityType == EntityTypes.Document || entityType == EntityTypes.File)
                {
                    var document = _documentService.GetDocuments(new List<long> { entityId }).FirstOrDefault();
                    var hasFullRightsToDocument =
                        document != null && _documentService.HasRightDocument(scope.Link, document, AccessType.Read);

                    isInside = hasFullRightsToDocument;
                }
                else
                {
                    // A directory link never covers any other entity type, such as an attachment.
                    isInside = false;
                }
            }
            else
            {
                var scopeTargetsDocument = scope.Link.EntityType == EntityTypes.Document || scope.Link.EntityType == EntityTypes.File;
                var requestedTargetsDocument = entityType == EntityTypes.Document || entityType == EntityTypes.File;

                isInside = scope.Link.EntityId == entityId
                    && (scope.Link.EntityType == entityType || (scopeTargetsDocument && requestedTargetsDocument));
            }

            _logger.LogDebug(
                "Проверена принадлежность сущности scope внешней ссылки. RootLinkId={RootLinkId};ScopeEntityType={ScopeEntityType};ScopeEntityId={ScopeEntityId};RequestedEntityType={RequestedEntityType};RequestedEntityId={RequestedEntityId};IsInside={IsInside}",
                scope.Link.Id,
                scope.Link.EntityType,
                scope.Link.EntityId,
                entityType,
                entityId,
                isInside);

            return isInside;
        }

        /// <summary>
        /// Hex SHA-256 over "id:uid:password". A null password contributes nothing to the text, so
        /// link 15 with UID "abc" and no password hashes "15:abc:".
        /// </summary>
        private static string GetValidationKey(SharedLinkAccessScope scope)
        {
            var rawData = $"{scope.Link.Id}:{scope.Link.Uid}:{scope.Link.Password}";
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawData));

            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Only the first 12 hex characters of the hash reach the logs, and a null UID is hashed as
        /// an empty string.
        /// </summary>
        private static string GetUidFingerprint(string uid)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(uid ?? string.Empty));

            return Convert.ToHexString(bytes)[..12];
        }

        private static string EncryptState(ValidatedAccessState state)
        {
            // The short JsonProperty names on the state classes keep this JSON, and therefore the
            // encrypted cookie, smaller.
            var json = JsonConvert.SerializeObject(state);

            return json.Encrypt();
        }

        private static SharedLinkAccessScope CreateScope(string normalizedUid, LinkItem link)
        {
            return new SharedLinkAccessScope
            {
                NormalizedUid = normalizedUid,
                Link = link
            };
        }

        /// <summary>
        /// A link without a password counts as confirmed without any cookie entry. Otherwise the
        /// cookie must hold this link id together with the key computed from the current link.
        /// </summary>
        private static bool IsConfirmed(SharedLinkAccessScope scope, ValidatedAccessState state)
        {
            if (string.IsNullOrEmpty(scope.Link.Password))
            {
                return true;
            }

            var validationKey = GetValidationKey(scope);

            return state.Scopes.Any(x => x.LinkId == scope.Link.Id && x.ValidationKey == validationKey);
        }

        /// <summary>
        /// A null or non-positive id returns null. The link is then loaded and passes only the same
        /// lifetime and availability checks as ResolveAccessScope, without the root-directory
        /// access check.
        /// </summary>
        private LinkItem GetCurrentLink(long? linkId)
        {
            if (!linkId.HasValue || linkId.Value <= 0)
            {
                return null;
            }

            var link = _linkItemRepository.GetLink(linkId.Value);

            return link != null && IsLifetimeActive(link) && IsObjectAvailable(link)
                ? link
                : null;
        }

        /// <summary>
        /// An ExpirationDate at or before now ends the link whatever its LifeTime is. Otherwise the
        /// window counts from Timestamp and includes its end. For example, a Day link created at
        /// 10:00 is still active at exactly 10:00 on the next day. Any other LifeTime value never
        /// expires.
        /// </summary>
        private static bool IsLifetimeActive(LinkItem link)
        {
            var now = System.DateTime.UtcNow;

            if (link.ExpirationDate.HasValue && link.ExpirationDate.Value <= now)
            {
                return false;
            }

            return link.LifeTime switch
            {
                LinkLifeTimeType.FiveMinutes => link.Timestamp.AddMinutes(5) >= now,
                LinkLifeTimeType.OneHour => link.Timestamp.AddHours(1) >= now,
                LinkLifeTimeType.Day => link.Timestamp.AddDays(1) >= now,
                LinkLifeTimeType.Week => link.Timestamp.AddDays(7) >= now,
                LinkLifeTimeType.Month => link.Timestamp.AddMonths(1) >= now,
                LinkLifeTimeType.Year => link.Timestamp.AddYears(1) >= now,
                _ => true
            };
        }

        /// <summary>
        /// A directory link needs the directory itself. A document or file link needs its document,
        /// and a file is first mapped to the document holding it. In both cases the root directory
        /// must exist and its hierarchy must not be marked unavailable. Other entity types always
        /// count as available.
        /// </summary>
        private bool IsObjectAvailable(LinkItem link)
        {
            long? rootDirectoryId;
            DocumentDirectoryDataModel rootDirectory = null;

            switch (link.EntityType)
            {
                case EntityTypes.Directory:
                    rootDirectory = _directoryService.GetDirectory(link.EntityId);

                    if (rootDirectory == null)
                    {
                        return false;
                    }

                    rootDirectoryId = link.EntityId;
                    break;
                case EntityTypes.Document:
                case EntityTypes.File:
                    // A file link (preview, conversion) names a file: the document that holds it stands for it.
                    var documentId = link.EntityType == EntityTypes.File ? _documentRepository.GetDocumentIdByFileId(link.EntityId) : link.EntityId;
                    var document = documentId == null ? null : _documentService.GetDocuments(new List<long> { documentId.Value }).FirstOrDefault();

                    if (document == null)
                    {
                        return false;
                    }

                    rootDirectoryId = document.DirectoryId;
                    break;
                default:
                    return true;
            }

            // For a directory link the directory fetched above is reused. For a document link the
            // document's directory is loaded here.
            rootDirectory ??= _directoryService.GetDirectory(rootDirectoryId.Value);

            if (rootDirectory == null)
            {
                return false;
            }

            return !_documentHierarchyStateRepository.IsUnavailableHierarchy(rootDirectoryId.Value);
        }

        /// <summary>
        /// Logs the requested link next to the link whose scope actually validated; the second is
        /// null on failure.
        /// </summary>
        private void LogValidationResult(LinkItem requestedLink, LinkItem validatedLink, bool isValidated)
        {
            _logger.LogDebug(
                "Проверено подтверждение внешней ссылки. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};RootLinkId={RootLinkId};IsValidated={IsValidated}",
                requestedLink?.Id,
                requestedLink?.EntityType,
                requestedLink?.EntityId,
                validatedLink?.Id,
                isValidated);
        }

        /// <summary>
        /// Never throws. A blank, undecryptable or malformed cookie, or one without a scope list,
        /// becomes an empty state, so a tampered cookie only loses its confirmations.
        /// </summary>
        private static ValidatedAccessState ReadCookie(string cookieValue)
        {
            if (string.IsNullOrWhiteSpace(cookieValue))
            {
                return new ValidatedAccessState();
            }

            try
            {
                var decryptedState = JsonConvert.DeserializeObject<ValidatedAccessState>(cookieValue.Decrypt());

                return decryptedState?.Scopes == null ? new ValidatedAccessState() : decryptedState;
            }
            catch
            {
                return new ValidatedAccessState();
            }
        }

        /// <summary>
        /// Serialized cookie payload; the list order runs from oldest to newest unlocked link.
        /// </summary>
        private sealed class ValidatedAccessState
        {
            [JsonProperty("s")]
            public List<ValidatedScope> Scopes { get; set; } = [];
        }

        /// <summary>
        /// One unlocked link: its id and the validation key computed when its password was
        /// accepted.
        /// </summary>
        private sealed class ValidatedScope
        {
            [JsonProperty("i")]
            public long LinkId { get; set; }

            [JsonProperty("k")]
            public string ValidationKey { get; set; }
        }
    }
}
