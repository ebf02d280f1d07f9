/*
 * Records one migrated file id together with its original and target storage ids.
 */
namespace Storage.Server.Dal.Files.Entities;

public class MigratedFileInfo
{
    public long OriginalStorageId { get; set; }

    public long TargetStorageId { get; set; }

    public long MigratedFileId { get; set; }
}
