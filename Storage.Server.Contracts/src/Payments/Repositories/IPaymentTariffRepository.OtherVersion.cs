/*
 * Tariff store: list tariffs, fetch one by int id, save them, and append history entries through
 * SaveHistory, which returns nothing.
 */
using Storage.Server.Contracts.Payments.Entities;
using System.Collections.Generic;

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
