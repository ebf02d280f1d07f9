/*
 * Links a tenant to a tariff, both held as plain integers, with a quantity, a comment, a Stamp
 * time and a creation time.
 */
using System;

namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
    public sealed class TenantsTariff
    {
        public int Id { get; set; }
        public int Tenant { get; set; }
        public int Tariff { get; set; }
        public DateTime Stamp { get; set; }
        public int Quantity { get; set; }
        public string Comment { get; set; }
        public DateTime CreateOn { get; set; }
    }
}
