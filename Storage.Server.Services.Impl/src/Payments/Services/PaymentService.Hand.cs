using Storage.Server.Contracts.Payments;
using Storage.Server.Contracts.Payments.Entities;

namespace Payments.Services;

public sealed partial class PaymentService
{
    /// <summary>
    /// A payment entered by hand (a super admin records money received outside the payment provider):
    /// the order is priced, stored as paid and applied to the tenant at once; the provider is not called.
    /// </summary>
    public PaymentOrder HandPayment(PaymentRequest payment)
    {
        ArgumentNullException.ThrowIfNull(payment);

        var order = CalcPayment(payment);
        order.Status = PaymentStatus.Succeeded;
        order = SavePayment(order);

        Process(order);

        return order;
    }
}
