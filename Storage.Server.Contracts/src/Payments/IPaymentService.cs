/*
 * Declares the payment operations: creating, calculating, processing and hand-entering orders, and
 * looking them up by numeric id, string id, order id or status. It also reads a user's history,
 * stores and reads a user's payment details, refreshes orders, and reads or cancels a status by
 * external id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments
{
	public interface IPaymentService
	{
		PaymentOrder CreatePayment(CashlessPaymentRequest request);
		/// <summary>
		/// Unlike the CashlessPaymentRequest overload above, this PaymentRequest overload returns a
		/// task.
		/// </summary>
		Task<PaymentOrder> CreatePayment(PaymentRequest payment);
		PaymentOrder CalcPayment(PaymentRequest request);
		void Process(PaymentOrder paymentOrder);
		PaymentOrder HandPayment(PaymentRequest payment);
		PaymentOrder GetPaymentById(string id);
		/// <summary>
		/// Leaving status out passes null.
		/// </summary>
		List<PaymentOrder> GetPaymentHistory(int userId, PaymentStatus? status = null);
		PaymentOrder GetPaymentById(long id);
		List<PaymentOrder> GetPaymentsByStatus(PaymentStatus status);
		bool SetPaymentDetails(PaymentDetails payment);
		PaymentDetails GetPaymentDetails(int userId);
		PaymentOrder RefreshPayment(PaymentOrder payment);
		PaymentOrder GetPaymentByOrderId(string id);
		void RefreshPaymentsByStatus();
		PaymentStatus GetPaymentStatus(string externalId);
		PaymentStatus CancelPayment(string externalId);
	}
}
