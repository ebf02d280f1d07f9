using Storage.Server.Contracts;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Запрос статусов сущностей
/// </summary>
public sealed class ProjectEntityStatusesRequest
{
	/// <summary>
	/// идентификаторы
	/// </summary>
	public List<long> Ids { get; set; }

	/// <summary>
	/// Идентификаторы сущностей
	/// </summary>
	public List<long> EntityIds { get; set; }

	/// <summary>
	/// Тип сущностей
	/// </summary>
	public EntityTypes EntityType { get; set; }

	/// <summary>
	/// Только для текущего пользователя
	/// </summary>
	public bool OnlyForCurrent { get; set; }

	/// <summary>
	/// Признак - удалено
	/// </summary>
	public bool? IsDeleted { get; set; }

	/// <summary>
	/// Признак - статус по умолчанию
	/// </summary>
	public bool IsDefault { get; set; }
}
