using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// Checks, before a shared link is used, that a password-protected link was unlocked by this
    /// visitor: the <see cref="TokenResponseExtension.UtmHash"/> cookie must hold the link's
    /// validated scope. Links without a password pass.
    /// </summary>
    public static class SharedLinkPasswordGuard
    {
        public static void EnsureSharedLinkAccess(ControllerBase controller, string uid)
        {
            ArgumentNullException.ThrowIfNull(controller);
            EnsureSharedLinkAccess(controller.HttpContext, uid);
        }

        /// <summary>
        /// An unknown or expired link is left to the link lookup that follows; a link whose
        /// password was not entered is refused with NotAcceptable (the client asks for it).
        /// </summary>
        public static void EnsureSharedLinkAccess(HttpContext context, string uid)
        {
            ArgumentNullException.ThrowIfNull(context);
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }

            var service = context.RequestServices.GetRequiredService<ISharedLinkAccessService>();
            var scope = service.ResolveAccessScope(uid);
            if (scope?.Link == null)
            {
                return;
            }

            context.Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var cookieValue);
            var result = service.ResolveValidatedScope(new SharedLinkAccessValidationRequest
            {
                AccessScope = scope,
                CookieValue = cookieValue,
                EntityType = scope.Link.EntityType,
                EntityId = scope.Link.EntityId
            });

            if (!result.IsValidated)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "The link password is required");
            }
        }
    }
}
