/*
 * Maps a tenant id to a long value and checks a user's subscription.
 */
namespace Storage.Server.Contracts.Payments.Repositories
{
    public interface ITenantRepository
    {
        long GetByTenantId(int tenant);

        bool HasSubscription(long userId);
    }
}
