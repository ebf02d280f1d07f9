using System.Net;
using System.Text.Encodings.Web;

namespace Storage.Server.Controllers.Controllers.Helpers
{
    /// <summary>
    /// Redirects answered as an HTML page (status 200) instead of a 3xx response, so that cookies
    /// set on the same response are kept by the browser before it moves on.
    /// </summary>
    public static partial class RedirectHelper
    {
        /// <summary>
        /// A page that sends the browser to the URL by script, with a meta refresh and a plain link
        /// for browsers without script. The URL is encoded for each place it is written to.
        /// </summary>
        public static string BuildRedirectHtml(string url)
        {
            var target = url ?? "/";
            var html = WebUtility.HtmlEncode(target);
            var script = JavaScriptEncoder.Default.Encode(target);
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
                   "<meta http-equiv=\"refresh\" content=\"0;url=" + html + "\">" +
                   "<title>Redirect</title></head><body>" +
                   "<script>window.location.replace(\"" + script + "\");</script>" +
                   "<a href=\"" + html + "\">" + html + "</a>" +
                   "</body></html>";
        }
    }
}
