/*
 * Declares mapping a tenant number to a long id and checking a user's subscription.
 */
namespace Storage.Server.Contracts.Payments.Repositories
{
	public interface ITenantRepository
	{
		long GetByTenantId(int tenant);
		bool HasSubscription(long userId);
	}
}
