using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Product notifications stored by key.
/// </summary>
public interface IProductNotificationRepository
{
    /// <summary>
    /// The enabled notification with the key, or null.
    /// </summary>
    ProductNotificationContainer? Get(string key);

    void Save(ProductNotificationContainer info);
}
