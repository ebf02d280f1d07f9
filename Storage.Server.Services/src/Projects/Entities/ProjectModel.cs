using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Проект
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class ProjectModel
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
	/// Изображение в формате base64
	/// </summary>
	public string ImageBase64 { get; set; }

	/// <summary>
	/// Цвет идентификатора проекта
	/// </summary>
	public string? Color { get; set; }

	/// <summary>
	/// Идентификатор изображения
	/// </summary>
	public long? ImageId { get; set; }

	/// <summary>
	/// Ключ
	/// </summary>
	public string? Key { get; set; }

	/// <summary>
	/// Идентификатор клиента
	/// </summary>
	public int CustomerId { get; set; }

	/// <summary>
	/// Тип проекта
	/// </summary>
	public ProjectType Type { get; set; }

	/// <summary>
	/// Идентификатор владельца
	/// </summary>
	public long OwnerId { get; set; }

	/// <summary>
	/// Порядок
	/// </summary>
	public long Order { get; set; }

	/// <summary>
	/// Флаги
	/// </summary>
	public ProjectFlags Flags { get; set; }

	/// <summary>
	/// Идентификатор удаляющего пользователя
	/// </summary>
	public long? DeleteUserId { get; set; }

	/// <summary>
	/// Идентификатор родительского проекта
	/// </summary>
	public long? ParentId { get; set; }

	/// <summary>
	/// Идентификатор иконки
	/// </summary>
	public long? IconId { get; set; }

	/// <summary>
	/// Шаблон
	/// </summary>
	public int? TemplateId { get; set; }

	/// <summary>
	/// Статус проекта
	/// </summary>
	public ProjectStatus Status { get; set; }

	/// <summary>
	/// Состояние
	/// </summary>
	public ProjectState? State { get; set; }

	/// <summary>
	/// Метка времени
	/// </summary>
	public DateTime? Timestamp { get; set; }

	/// <summary>
	/// Дочерние проекты
	/// </summary>
	public List<ProjectModel>? Children { get; set; }

	/// <summary>
	/// Доступ
	/// </summary>
	public AccessType? AccessType { get; set; }

	/// <summary>
	/// Спринты
	/// </summary>
	public List<SprintModel>? Sprints { get; set; }

	/// <summary>
	/// Отображаемые статусы задач
	/// </summary>
	public List<ProjectStatusType>? TaskStatuses { get; set; }

	/// <summary>
	/// Типы заявок
	/// </summary>
	public List<ProjectTaskType>? TaskTypes { get; set; }

	/// <summary>
	/// Идентификаторы пользователей
	/// </summary>
	public List<long>? UserIds { get; set; }

	/// <summary>
	/// Родительский проект
	/// </summary>
	public ProjectModelTree? Parent { get; set; }

	/// <summary>
	/// Дата и время обновления
	/// </summary>
	public DateTime? Updated { get; set; }

	/// <summary>
	/// Настройки проекта. Влияют на возможности, которые доступны в проекте
	/// </summary>
	public ProjectSettingsModel Settings { get; set; }

	/// <summary>
	/// Признак - добавлен в избранное
	/// </summary>
	public bool IsFavorite { get; set; } = false;

	/// <summary>
	/// Таблицы
	/// </summary>
	public List<FlexibleTable>? FlexibleTables { get; set; }
}
