/*
 * Declares storage for payment orders and payment details. It saves either kind, reads details by
 * user, and finds orders by user with an optional status, by status, by numeric id, by external id
 * or by order id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Payments.Entities;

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
