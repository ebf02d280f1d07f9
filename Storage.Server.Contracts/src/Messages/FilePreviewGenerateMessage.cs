/*
 * Carries one file id; an optional entity id with its EntityTypes; a User; a UserTask; and Height
 * and Width values, both of which default to 0 when not set.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class FilePreviewGenerateMessage
{
    public long?      EntityId   { get; set; }
    public EntityTypes EntityType { get; set; }
    public User       User       { get; set; }
    public long       FileId     { get; set; }
    public UserTask   Task       { get; set; }
    public int        Height     { get; set; }
    public int        Width      { get; set; }
}
