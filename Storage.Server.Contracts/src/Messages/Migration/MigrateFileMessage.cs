/*
 * Describes one file to migrate by its file id, target storage id, optional source storage id,
 * name and size; only TaskId can change after initialization.
 */
namespace Storage.Server.Contracts.Messages.Migration;

public sealed class MigrateFileMessage
{
    public long TaskId { get; set; }
    public long  FileId          { get; init; }
    public long  TargetStorageId { get; init; }
    public long? SourceStorageId { get; init; }
    public string FileName { get; init; }
    public long   Size     { get; init; }
}
