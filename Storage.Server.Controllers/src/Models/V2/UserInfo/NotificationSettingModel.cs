/*
 * Non-sealed set of notification switches, one bool per kind; any switch left unset defaults to
 * false.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public class NotificationSettingModel
    {
        public bool OwnerOrAdminPortalNotification { get; set; }
        public bool AccessDocumentNotification { get; set; }
        public bool AccessFolderNotification { get; set; }
        public bool DocumentMensionNotification { get; set; }
        public bool DirectoryExpirationNotification { get; set; }
    }
}
