/*
 * Name, size, dates and content type of a WebDAV item, with Children and Files lists of the same
 * type forming a tree.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services
{
    public sealed class WebDavItemInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? LastModified { get; set; }
        public List<WebDavItemInfo> Children { get; set; }
        public List<WebDavItemInfo> Files { get; set; }
        public string ContentType { get; set; }
    }
}
