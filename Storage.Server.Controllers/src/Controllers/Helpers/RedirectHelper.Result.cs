using Microsoft.AspNetCore.Mvc;

namespace Storage.Server.Controllers.Controllers.Helpers
{
    public static partial class RedirectHelper
    {
        /// <summary>
        /// The redirect page of <see cref="BuildRedirectHtml"/> as an HTML answer with status 200, so
        /// the cookies set on the same response are kept (LocalLinkService sign-in links).
        /// </summary>
        public static ContentResult GetRedirectResult(string url)
        {
            return new ContentResult
            {
                Content = BuildRedirectHtml(url),
                ContentType = "text/html; charset=utf-8",
                StatusCode = 200
            };
        }
    }
}
