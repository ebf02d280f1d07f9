/*
 * Two states for a tariff history record: None is zero and Active is one.
 */
namespace Storage.Server.Contracts.Payments.Entities
{
	public enum TariffHistoryState
	{
		None = 0,
		Active = 1
	}
}
