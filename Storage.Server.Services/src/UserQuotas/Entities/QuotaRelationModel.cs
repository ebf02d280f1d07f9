/*
 * Links a quota, with its size in QuotaSize, to an entity and an owner, each given as a catalog
 * value, plus the entity's Url string.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class QuotaRelationModel
{
	public CatalogValue Quota { get; set; }

	public long QuotaSize { get; set; }

	public CatalogValue Entity { get; set; }

	public CatalogValue Owner { get; set; }

    /// <summary>
    /// Адрес или ид сущности
    /// </summary>
    public string Url { get; set; }
}
