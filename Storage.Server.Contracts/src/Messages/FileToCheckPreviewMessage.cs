/*
 * Batch form: lists of entity ids and file ids that share one EntityTypes value, plus an optional
 * user id and Height and Width values.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class FileToCheckPreviewMessage
{
    public List<long>  EntityIds  { get; set; }
    public List<long>  FileIds    { get; set; }
    public EntityTypes EntityType { get; set; }
    public long?       UserId     { get; set; }
    public int         Height     { get; set; }
    public int         Width      { get; set; }
}
