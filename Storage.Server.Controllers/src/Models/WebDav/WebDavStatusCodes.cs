/*
 * Status-line strings for DAV:status elements.
 */
namespace Storage.Server.Controllers.Models.WebDav;
public static class WebDavStatusCodes
{
    public static string Ok => "HTTP/1.1 200 OK";
    public static string NotFound => "HTTP/1.1 404 Not Found";
}
