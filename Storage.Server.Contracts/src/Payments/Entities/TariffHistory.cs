using System;

namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// A row of "PaymentsHistory": a tariff applied to a tenant for a period.
    /// </summary>
    public sealed class TariffHistory
    {
        public long Id { get; set; }

        public double Amount { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime FinishDate { get; set; }

        public TariffHistoryState IsActive { get; set; }

        public int QuotaId { get; set; }

        public int TenantId { get; set; }

        public int TariffId { get; set; }
    }
}
