/*
 * Data holders for shared-link access checks. A scope pairs a normalized uid with its link, and a
 * request adds a cookie value and a target entity to a scope. A result reports whether validation
 * passed and the scope it produced.
 */
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.AccessRights
{
    /// <summary>
    /// Every property is init-only, so a scope is fixed once constructed.
    /// </summary>
    public sealed class SharedLinkAccessScope
    {
        public string NormalizedUid { get; init; }
        public LinkItem Link { get; init; }
    }

    public sealed class SharedLinkAccessValidationRequest
    {
        public SharedLinkAccessScope AccessScope { get; init; }
        public string CookieValue { get; init; }
        public EntityTypes EntityType { get; init; }
        public long EntityId { get; init; }
    }

    public sealed class SharedLinkAccessValidationResult
    {
        public bool IsValidated { get; init; }
        public SharedLinkAccessScope ValidatedScope { get; init; }
    }
}
