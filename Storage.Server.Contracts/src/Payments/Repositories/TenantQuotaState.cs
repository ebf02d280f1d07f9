/*
 * Tenant quota states with explicit values, where None (0) is what an unset field defaults to.
 */
namespace Storage.Server.Contracts.Payments.Repositories
{
    public enum TenantQuotaState
    {
        None = 0,
        Visible = 1,
    }
}
