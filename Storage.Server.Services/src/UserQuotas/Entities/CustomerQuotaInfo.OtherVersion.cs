/*
 * Describes one customer's quota by customer id, name and quota size, with a used size that is
 * nullable and so may be absent.
 */
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class CustomerQuotaInfo
{
    public int CustomerId { get; set; }

    public long QuotaSize { get; set; }

    public long? UsedSize { get; set; }

    public string Name { get; set; }
}
