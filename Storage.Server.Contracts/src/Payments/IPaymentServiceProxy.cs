/*
 * Declares proxy calls that process a payment by order id, read or cancel its status, and build a
 * payment order asynchronously from a request, an order and a user.
 */
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments
{
	public interface IPaymentServiceProxy
	{
		PaymentOrder ProcessPayment(string orderId);
		PaymentStatus GetPaymentStatus(string orderId);
		PaymentStatus CancelPayment(string externalId);
		Task<PaymentOrder> PaymentOrderAsync(PaymentRequest request, PaymentOrder payment, User user);
	}
}
