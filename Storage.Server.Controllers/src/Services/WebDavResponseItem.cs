/*
 * A WebDAV result entry: name, path and file flag, plus either a single document or a list of
 * directories.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services
{
    public sealed class WebDavResponseItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsFile { get; set; }
        public List<WebDavItemInfo> DocumentDirectories { get; set; }
        public WebDavItemInfo Document { get; set; }
    }
}
