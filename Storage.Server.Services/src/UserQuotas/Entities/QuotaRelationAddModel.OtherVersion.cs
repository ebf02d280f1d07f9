/*
 * Links an entity type, URL and customer to a quota, which is given by a nullable QuotaId and an
 * optional nested AddQuotaModel.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class QuotaRelationAddModel
{
    public long? QuotaId { get; set; }

    public EntityTypes EntityType { get; set; }

    public string Url { get; set; }

    public int CustomerId { get; set; }

    public AddQuotaModel Quota { get; set; }
}
