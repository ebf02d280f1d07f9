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
		Summary = 3,

		/// <summary>Names of another version (UserQuotaService, QuotaValidateService): the largest quota applies, as for None.</summary>
		MinQuota = None,
		Minimum = None,
		/// <summary>Names of another version: the smallest quota applies, as for Lower.</summary>
		MaxQuota = Lower,
		Maximum = Lower,
		/// <summary>Names of another version: the quotas are summed (and the storage must agree), as for Summary.</summary>
		SummaryStorage = Summary,
		MaxSumAndIndividual = Summary
	}
}
