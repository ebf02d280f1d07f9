/*
 * Subclasses FileEntity, adding only a settable Url string.
 */
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Controllers.Controllers;

public class FileEntityExt : FileEntity
{
    public string Url { get; set; }
}
