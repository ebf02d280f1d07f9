/*
 * Carries only a Name string; the class is not sealed, so other types can derive from it.
 */
namespace Storage.Server.Contracts.Notifications
{
    public class BaseNotificationMessage
    {
        public string Name { get; set; }
    }
}
