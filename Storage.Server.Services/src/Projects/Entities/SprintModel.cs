using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Спринт
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class SprintModel
{
	/// <summary>
	/// Идентификатор
	/// </summary>
	public long Id { get; set; }

	/// <summary>
	/// Наименование
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Описание
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// Идентификатор автора
	/// </summary>
	public long AuthorId { get; set; }

	/// <summary>
	/// Идентификатор проекта
	/// </summary>
	public long ProjectId { get; set; }

	/// <summary>
	/// Дата начала
	/// </summary>
	public DateTime? StartDate { get; set; }

	/// <summary>
	/// цвет
	/// </summary>
	public string? Color { get; set; }

	/// <summary>
	/// Флаги
	/// </summary>
	public ProjectFlags Flags { get; set; }

	/// <summary>
	/// Дата завершения
	/// </summary>
	public DateTime? EndDate { get; set; }

	/// <summary>
	/// Статус
	/// </summary>
	public ProjectSprintStatus Status { get; set; }

	/// <summary>
	/// Состояние
	/// </summary>
	public ProjectState? State { get; set; }

	/// <summary>
	/// Тип спринта
	/// </summary>
	public ProjectSprintType Type { get; set; }

	/// <summary>
	/// Отображаемые статусы задач
	/// </summary>
	public List<ProjectStatusType>? TaskStatuses { get; set; }

	/// <summary>
	/// Порядок
	/// </summary>
	public long? Order { get; set; }

	/// <summary>
	/// Метка времени
	/// </summary>
	public DateTime? Timestamp { get; set; }

	/// <summary>
	/// Дата и время обноаления
	/// </summary>
	public DateTime? Updated { get; set; }

	/// <summary>
	/// Родительский проект
	/// </summary>
	public ProjectModelTree? Parent { get; set; }

	/// <summary>
	/// Идентификатор удаляющего пользователя
	/// </summary>
	public long? DeleteUserId { get; set; }

	/// <summary>
	/// Признак - добавлен в избранное
	/// </summary>
	public bool IsFavorite { get; set; }
}
