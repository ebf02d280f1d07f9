using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Запрос на копирование заявки
/// </summary>
public sealed class CopyTaskRequest
{
	/// <summary>
	/// IDs
	/// </summary>
	public List<long> Ids { get; set; }

	/// <summary>
	/// Id проекта куда копировать
	/// </summary>
	public long ToProjectId { get; set; }

	/// <summary>
	/// Id спринта куда копировать
	/// </summary>
	public long ToSprintId { get; set; }

	/// <summary>
	/// Действующий пользователь
	/// </summary>
	public User User { get; set; }

	/// <summary>
	/// Новое наименование
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// Статус
	/// </summary>
	public long? Status { get; set; }
}
