/*
 * Holds the result of a WebDAV lookup: a directory, a document data model, a name and a Found
 * flag. The reference properties are declared non-null but start as null until they are set.
 */
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.Services.Entities;

public sealed class WebDavFoundItem
{
    public DocumentDirectory Directory { get; set; } = null!;

    public DocumentDataModel Document { get; set; } = null!;

    public string Name { get; set; } = null!;

    public bool Found { get; set; }
}
