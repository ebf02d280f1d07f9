namespace Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// Limits a tariff may carry in its Json (<see cref="PaymentTariff.Json"/>); a missing value leaves the
    /// tariff's own figure (RegistrationService).
    /// </summary>
    public sealed class PaymentTariffAdditional
    {
        /// <summary> Number of active users the tariff allows. </summary>
        public int? MaxUsers { get; set; }

        /// <summary> Disk space the tariff allows, in the unit of <see cref="PaymentTariff.DiskSpace"/>. </summary>
        public int? MaxDiskSpace { get; set; }
    }
}
