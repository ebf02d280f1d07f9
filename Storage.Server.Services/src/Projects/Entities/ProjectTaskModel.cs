using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Заявка
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class ProjectTaskModel
{
	/// <summary>
	/// Идентификатор
	/// </summary>
	public long Id { get; set; }

	/// <summary>
	/// Идентификатор типа
	/// </summary>
	public long TypeId { get; set; }

	/// <summary>
	/// Идентификатор автора
	/// </summary>
	public long AuthorId { get; set; }

	/// <summary>
	/// Идентификатор родительской завки
	/// </summary>
	public long? ParentId { get; set; }

	/// <summary>
	/// Приоритет
	/// </summary>
	public int Priority { get; set; }

	/// <summary>
	/// Порядок
	/// </summary>
	public long Order { get; set; }

	/// <summary>
	/// Идентификатор статуса
	/// </summary>
	public long? Status { get; set; }

	/// <summary>
	/// Ключ
	/// </summary>
	public string Key { get; set; }

	/// <summary>
	/// Наименование
	/// </summary>
	public string Title { get; set; }

	/// <summary>
	///Описание
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// Идентификатор спринта
	/// </summary>
	public long? SprintId { get; set; }

	/// <summary>
	/// Идентификатор проекта
	/// </summary>
	public long ProjectId { get; set; }

	/// <summary>
	/// Метка времени
	/// </summary>
	public DateTime? Timestamp { get; set; }

	/// <summary>
	/// Дата и время обновления
	/// </summary>
	public DateTime? Updated { get; set; }

	/// <summary>
	/// Дата старта
	/// </summary>
	public DateTime? StartDate { get; set; }

	/// <summary>
	/// Дата завершения
	/// </summary>
	public DateTime? EndDate { get; set; }

	/// <summary>
	/// Дата просрочки
	/// </summary>
	public DateTime? DueDate { get; set; }

	/// <summary>
	/// Дата закрытия
	/// </summary>
	public DateTime? ClosedDate { get; set; }

	/// <summary>
	/// Оценка
	/// </summary>
	public long? Estimated { get; set; }

	/// <summary>
	/// Осталось времени
	/// </summary>
	public long? TimeLeft { get; set; }

	/// <summary>
	/// Работа завершена
	/// </summary>
	public long? TimeSpent { get; set; }

	/// <summary>
	/// Оценка, рассчитанная с учетом всех подзадач
	/// </summary>
	public long? EstimatedTotal { get; set; }

	/// <summary>
	/// Оставшееся время, рассчитанное с учетом всех подзадач
	/// </summary>
	public long? TimeLeftTotal { get; set; }

	/// <summary>
	/// Затрачено времени, рассчитанное с учетом всех подзадач
	/// </summary>
	public long? TimeSpentTotal { get; set; }

	/// <summary>
	/// Признак - есть ссылки
	/// </summary>
	public bool HasLinks { get; set; }

	/// <summary>
	/// Признак - есть атрибуты
	/// </summary>
	public bool HasAttributes { get; set; }

	/// <summary>
	/// Признак - есть вложения
	/// </summary>
	public bool HasAttachments { get; set; }

	/// <summary>
	/// Признак - есть дочерние заявки 
	/// </summary>
	public bool HasChildren { get; set; }

	/// <summary>
	/// Состояние
	/// </summary>
	public ProjectState? State { get; set; }

	/// <summary>
	/// Признак - была ли прочитана заявка
	/// </summary>
	public bool WasRead { get; set; }

	/// <summary>
	/// Список действий над заявкой
	/// </summary>
	public List<ProjectTaskActivity>? Activities { get; set; }

	/// <summary>
	/// Список вложений к заявке
	/// </summary>
	public List<ProjectAttachment>? Attachments { get; set; }

	/// <summary>
	/// Список ссылок которые участвуют в заявке
	/// </summary>
	public List<ProjectTaskLink>? Links { get; set; }

	/// <summary>
	/// Список атрибутов
	/// </summary>
	public List<ProjectTaskAttributeValue>? Attributes { get; set; }

	/// <summary>
	/// Дочернии заявки
	/// </summary>
	public List<ProjectTaskModel>? SubTasks { get; set; }

	/// <summary>
	/// Родительская заявка в дереве
	/// </summary>
	public ProjectModelTree? Parent { get; set; }

	/// <summary>
	/// Исполнители заявки
	/// </summary>
	public List<long>? Performers { get; set; }

	/// <summary>
	///Удаляющий пользователь
	/// </summary>
	public long? DeleteUserId { get; set; }

	/// <summary>
	/// Идентификатор основного исполнителя
	/// </summary>
	public long? PerformerId { get; set; }

	/// <summary>
	/// Идентификатор роли основного исполнителя
	/// </summary>
	public long? PerformerRoleId { get; set; }

	/// <summary>
	/// Признак - сохранить ключ
	/// </summary>
	public bool KeepKey { get; set; }

	/// <summary>
	/// Признак - описание не задано
	/// </summary>
	public bool IsDescriptionNotSet { get; set; }

	/// <inheritdoc />
	public override string ToString()
	{
		// Key and title go on the first line, then one blank line, then the description. A null
		// Description gives an empty string, so the text still ends with two line breaks. Example:
		// Key "AB-12" and Title "Fix login" give "AB-12 Fix login", a newline, another newline,
		// then the description text. The separator is Environment.NewLine, so the line ending
		// depends on the host OS. Anything that parses this text, or compares it with stored text,
		// must expect the same layout and line ending. Reordering the parts or dropping a
		// separator changes the text every caller receives.
		return
			$"{Key} {Title}{Environment.NewLine}{Environment.NewLine}{Description}";
	}
}
