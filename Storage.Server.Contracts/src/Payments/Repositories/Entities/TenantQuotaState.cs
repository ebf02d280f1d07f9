/*
 * Two states for a tenant quota: None is zero and Visible is one.
 */
namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
	public enum TenantQuotaState
	{
		None = 0,
		Visible = 1
	}
}
