/*
 * Store for payment orders and payment details. Save is overloaded by argument type, and
 * GetByUserId filters by status only when one is passed. Orders are found by long id, external id
 * or order id.
 */
using Storage.Server.Contracts.Payments.Entities;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Payments.Repositories
{
    public interface IPaymentOrderRepository
    {
        PaymentOrder Save(PaymentOrder item);

        PaymentDetails Save(PaymentDetails item);

        PaymentDetails GetPaymentDetailsId(int userId);

        List<PaymentOrder> GetByUserId(int userId, PaymentStatus? status = null);

        List<PaymentOrder> GetByStatus(PaymentStatus status);

        PaymentOrder GetId(long id);

        PaymentOrder GetByExternalId(string id);

        PaymentOrder GetByOrderId(string id);
    }
}
