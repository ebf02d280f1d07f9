using System;

namespace Storage.Server.Contracts.Payments.Models
{
	/// <summary>
	/// A row of UserPaymentDetails as the payment repositories read it.
	/// </summary>
	public sealed class PaymentDetailsModel
	{
		/// <summary>
		/// Owner of the details.
		/// </summary>
		public int UserId { get; set; }

		/// <summary>
		/// The details as stored (the JSON of <see cref="Entities.PaymentDetails.Values"/>).
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// When the row was written.
		/// </summary>
		public DateTime Timestamp { get; set; }
	}
}
