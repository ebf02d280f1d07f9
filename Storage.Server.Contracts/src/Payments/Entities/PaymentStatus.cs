namespace Storage.Server.Contracts.Payments.Entities
{
	/// <summary>
	/// Numeric values are stored, so do not renumber.
	/// </summary>
	public enum PaymentStatus
	{
		Pending = 0,
		WaitingForCapture = 1,
		Succeeded = 2,
		Canceled = 3,
		/// <summary>Payment failed (PaymentService of another version); a new value</summary>
		Failed = 4
	}
}
