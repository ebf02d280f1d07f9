/*
 * Declares listing, saving and fetching payment tariffs by id, and saving a tariff history entry.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments.Repositories
{
	public interface IPaymentTariffRepository
	{
		List<PaymentTariff> GetAll();
		PaymentTariff Save(PaymentTariff item);
		PaymentTariff GetById(int id);
		void SaveHistory(TariffHistory item);
	}
}
