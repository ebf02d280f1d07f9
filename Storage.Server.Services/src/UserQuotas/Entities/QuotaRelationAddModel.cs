using Storage.Server.Contracts;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Links a quota to an entity; when QuotaId is empty, Quota describes a new quota to create.
/// </summary>
public sealed class QuotaRelationAddModel
{
	/// <summary>
	/// Айди квоты
	/// </summary>
	public long? QuotaId { get; set; }

	/// <summary>
	/// Тип сущности
	/// </summary>
	public EntityTypes EntityType { get; set; }

	/// <summary>
	/// Адрес или ид сущности
	/// </summary>
	public string Url { get; set; }

	/// <summary>
	/// Аной учреджедения, поидее, гипотетически можетотличатся от квоты
	/// </summary>
	public int CustomerId { get; set; }


	/// <summary>
	/// Модель создания квоты, если нет айди
	/// </summary>
	public AddQuotaModel Quota { get; set; }
}
