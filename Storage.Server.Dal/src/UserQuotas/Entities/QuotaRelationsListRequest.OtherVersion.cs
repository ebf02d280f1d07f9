/*
 * Paged filter for quota–entity links by customers, entity types, a text query, quota ids and user
 * ids; the paging fields come from PagingRequestBase.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Dal.UserQuotas.Entities;

public sealed class QuotaRelationsListRequest : PagingRequestBase
{
    public ICollection<int> CustomerIds { get; set; }

    public List<EntityTypes> Types { get; set; }

    public string Query { get; set; }

    public List<long> QuotaIds { get; set; }

    public List<long> UserIds { get; set; }
}
