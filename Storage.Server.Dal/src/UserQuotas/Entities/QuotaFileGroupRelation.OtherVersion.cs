/*
 * Binds a quota to a file group, with a separate id of its own.
 */
namespace Storage.Server.Dal.UserQuotas.Entities;

public sealed class QuotaFileGroupRelation
{
    public long Id { get; set; }

    public long QuotaId { get; set; }

    public long FileGroupId { get; set; }
}
