/*
 * Notification kinds, client connection types and user kinds; none sets numbers, so each enum's
 * first member is its default.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
  public enum NotificationType
  {
    OwnerOrAdminPortalNotification,
    AccessDocumentNotification,
    AccessFolderNotification,
    DocumentMensionNotification,
    DirectoryExpirationNotification
  }

  public enum ConnectionClientType
  {
    Unknown,
    Browser
  }

  public enum UserKind
  {
    None,
    Stuff,
    Guest
  }
}
