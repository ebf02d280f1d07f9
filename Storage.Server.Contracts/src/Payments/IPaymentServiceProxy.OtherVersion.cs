/*
 * Payment service contract: processing and status are looked up by order id, cancelling by
 * external id, and only PaymentOrderAsync is asynchronous.
 */
using System.Threading.Tasks;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Models;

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
