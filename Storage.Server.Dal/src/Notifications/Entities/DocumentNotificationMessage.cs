/*
 * Carries one document notification: the document, file and directory it concerns, its
 * notification type, the customer and user it belongs to, and the file's access modifier.
 */
namespace Storage.Server.Dal.Notifications.Entities;

using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Files.Entities;

public sealed class DocumentNotificationMessage
{
    public long DocumentId { get; set; }
    public long FileId { get; set; }
    public string Name { get; set; }
    public long DirectoryId { get; set; }
    /// <summary>
    /// IconId and DirectoryName are the only members declared nullable, so they may be left unset.
    /// </summary>
    public long? IconId { get; set; }
    public string? DirectoryName { get; set; }
    public NotificationType Type { get; set; }
    public int CustomerId { get; set; }
    public long UserId { get; set; }
    public FileAccessModifier AccessModifier { get; set; }
};
