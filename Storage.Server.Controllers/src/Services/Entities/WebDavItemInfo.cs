/*
 * Describes WebDAV items as plain settable objects. WebDavItemInfo carries a name, size, dates and
 * content type, plus Children and Files lists of its own type, so items can nest into a tree.
 * WebDavResponseItem wraps a name, a path and an IsFile flag with a list of directory infos and
 * one document info.
 */
namespace Storage.Server.Controllers.Services.Entities;

public sealed class WebDavItemInfo
{
    public string Name { get; set; } = null!;

    public long Size { get; set; }

    public DateTime? CreationDate { get; set; }

    public DateTime? LastModified { get; set; }

    public List<WebDavItemInfo> Children { get; set; } = null!;

    public List<WebDavItemInfo> Files { get; set; } = null!;

    public string ContentType { get; set; } = null!;
}

public sealed class WebDavResponseItem
{
    public string Name { get; set; } = null!;

    public string Path { get; set; } = null!;

    public bool IsFile { get; set; }

    public List<WebDavItemInfo> DocumentDirectories { get; set; } = null!;

    public WebDavItemInfo Document { get; set; } = null!;
}
