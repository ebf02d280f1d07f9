namespace Storage.Server.Contracts.Payments.Models
{
	/// <summary>
	/// Billing period of a tariff.
	/// </summary>
	public enum PeriodType
	{
		Month = 0,
		Year = 1,
		/// <summary>Yearly; the same as Year.</summary>
		Years = Year
	}
}
