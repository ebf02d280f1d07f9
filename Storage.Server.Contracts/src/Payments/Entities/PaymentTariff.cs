using System;
using Storage.Server.Contracts.Payments.Models;

namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// A tariff of the "Tariffs" table. Price is per licence; DiskSpace is in MB and DiskSpacePrice
    /// is the price of one GB.
    /// </summary>
    public sealed class PaymentTariff
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public decimal Price { get; set; }

        public PaymentTariffType Type { get; set; }

        public int? GroupId { get; set; }

        /// <summary>
        /// Number of <see cref="PeriodType"/> units the tariff lasts.
        /// </summary>
        public int Period { get; set; }

        public bool IsEnabled { get; set; }

        public int DiskSpace { get; set; }

        public decimal DiskSpacePrice { get; set; }

        /// <summary>
        /// Discount in percent.
        /// </summary>
        public decimal Discount { get; set; }

        public string Json { get; set; }

        public PeriodType PeriodType { get; set; }

        public DateTime Timestamp { get; set; }

        public string ExternalId { get; set; }

        /// <summary>
        /// Price of the whole period after the discount.
        /// </summary>
        public decimal TotalPrice { get; set; }

        /// <summary>
        /// Longest call, in minutes.
        /// </summary>
        public int MaxCallDuration { get; set; }

        public int MaxCallUsers { get; set; }

        /// <summary>
        /// End of the tariff when it starts now.
        /// </summary>
        public DateTime GetEndDate()
        {
            return GetEndDate(DateTime.UtcNow);
        }

        /// <summary>
        /// Length of the tariff in days when it starts now.
        /// </summary>
        public int GetDays()
        {
            var start = DateTime.UtcNow;
            return (int)Math.Round((GetEndDate(start) - start).TotalDays);
        }

        /// <summary>
        /// Price of the given disk space in GB for one licence.
        /// </summary>
        public double CalcDiskPrice(int diskSpaceGb)
        {
            return (double)(DiskSpacePrice * diskSpaceGb);
        }

        /// <summary>
        /// Price of one licence with the given disk space in GB.
        /// </summary>
        public double CalcTotalPrice(int diskSpaceGb)
        {
            return (double)Price + CalcDiskPrice(diskSpaceGb);
        }

        private DateTime GetEndDate(DateTime start)
        {
            return PeriodType == PeriodType.Year ? start.AddYears(Period) : start.AddMonths(Period);
        }
    }
}
