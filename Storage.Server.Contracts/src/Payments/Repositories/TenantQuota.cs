/*
 * Describes a tenant's quota and tariff terms: size and active-user limits, feature text, the
 * per-license price, and the total price before discount. It also has a visibility state and the
 * tariff row fields: tariff id, stamp, quantity, comment and creation time.
 */
using System;

namespace Storage.Server.Contracts.Payments.Repositories
{
    public sealed class TenantQuota
    {
        public long Id { get; set; }
        public int TenantId { get; set; }
        // Общая информация
        public string Name { get; set; }
        public string Description { get; set; }

        public int MaxFileSize { get; set; }

        public int MaxTotalSize { get; set; }

        public int ActiveUsers { get; set; }

        /// <summary>
        /// Доп. фишки
        /// </summary>
        public string Features { get; set; }

        /// <summary>
        /// Стоимость за одну лицензию
        /// </summary>
        public double Price { get; set; }

        /// <summary>
        /// Общая стоимость тарифа без учёта скидки
        /// </summary>
        public double TotalPrice { get; set; }
        /// <summary>
        /// Visible holds a TenantQuotaState enum value, not a boolean.
        /// </summary>
        public TenantQuotaState Visible { get; set; }
        public int TariffId { get; set; }
        public DateTime Stamp { get; set; }
        public int Quantity { get; set; }
        public string Comment { get; set; }
        public DateTime CreateOn { get; set; }
    }
}
