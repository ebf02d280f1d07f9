/*
 * Contract for access through shared links. A scope is resolved from a uid or from a link and can
 * be checked against a password. It can be turned into a cookie value, then validated again for an
 * entity from that cookie.
 */
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.AccessRights
{
    public interface ISharedLinkAccessService
    {
        SharedLinkAccessScope ResolveAccessScope(string uid);
        SharedLinkAccessScope ResolveAccessScope(LinkItem link);
        bool ValidatePassword(SharedLinkAccessScope scope, string password);
        string CreateValidatedCookieValue(SharedLinkAccessScope scope, string currentCookieValue);
        /// <summary>
        /// Returns whether the request's cookie, scope and entity validated, together with the
        /// scope that resulted.
        /// </summary>
        SharedLinkAccessValidationResult ResolveValidatedScope(SharedLinkAccessValidationRequest request);
        bool IsEntityInsideScope(SharedLinkAccessScope scope, EntityTypes entityType, long entityId);
    }
}
