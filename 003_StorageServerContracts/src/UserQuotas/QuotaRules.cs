namespace Storage.Server.Contracts.UserQuotas
{
	/// <summary>
	/// Quota rule selection; None is 0.
	/// </summary>
	public enum QuotaRules
	{
		None = 0,
		Large = 1,
		Lower = 2,
		Summary = 3
	}
}
