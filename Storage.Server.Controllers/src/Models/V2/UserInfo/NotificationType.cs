/*
 * Kinds of user notifications; an unset value is 0, the owner or admin portal notification.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public enum NotificationType
    {
        OwnerOrAdminPortalNotification = 0,
        AccessDocumentNotification = 1,
        AccessFolderNotification = 2,
        DocumentMensionNotification = 3,
        DirectoryExpirationNotification = 4
    }
}
