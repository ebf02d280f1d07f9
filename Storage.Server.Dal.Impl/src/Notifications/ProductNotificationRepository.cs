/*
 * Ties this repository to the storage server connection through its base constructor.
 */
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class ProductNotificationRepository : RepositoryBase, IProductNotificationRepository
{
	public ProductNotificationRepository() : base(ConstsRepositories.StorageServerConnection)
	{
		
	}
}
