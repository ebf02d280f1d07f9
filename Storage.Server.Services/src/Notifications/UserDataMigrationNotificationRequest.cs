using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Notifications;

/// <summary>
/// Tells the recipient of a data migration that the data of another user has been moved to them.
/// </summary>
public sealed class UserDataMigrationNotificationRequest
{
    /// <summary>
    /// User whose data was moved.
    /// </summary>
    public long FromUserId { get; set; }

    /// <summary>
    /// User who received the data and gets the notification.
    /// </summary>
    public long ToUserId { get; set; }

    /// <summary>
    /// Folder the moved data was put in.
    /// </summary>
    public long DirectoryId { get; set; }

    public string DirectoryName { get; set; }

    public MigrationMode Mode { get; set; }

    public int TotalFiles { get; set; }

    public long TotalBytes { get; set; }
}
