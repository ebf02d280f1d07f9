/*
 * Read view of a quota relation, with quota, entity and owner as CatalogValue items, plus the
 * quota size and a URL.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class QuotaRelationModel
{
    public CatalogValue Quota { get; set; }

    public long QuotaSize { get; set; }

    public CatalogValue Entity { get; set; }
    
    public CatalogValue Owner { get; set; }

    public string Url { get; set; }
}
