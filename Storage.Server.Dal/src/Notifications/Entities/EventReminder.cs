using Storage.Server.Contracts;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Dal.Notifications.Entities;

/// <summary>
/// Запись очереди формирования и отправки таблицы напоминаний о событиях календаря.
/// </summary>
public sealed class EventReminder
{
	/// <summary>
	/// Уникальный идентификатор записи
	/// </summary>
	public long Id { get; set; }

	/// <summary>
	/// Идентификатор пользователя-инициатора (в чьём календаре формируется таблица)
	/// </summary>
	public long InitiatorId { get; set; }

	/// <summary>
	/// Идентификатор организации инициатора
	/// </summary>
	public int CustomerId { get; set; }

	/// <summary>
	/// Адрес электронной почты, на который будет отправлено письмо.
	/// Сохраняется в момент формирования; позже не перечитывается
	/// </summary>
	public string ReportEmail { get; set; }

	/// <summary>
	/// JSON с параметрами фильтра
	/// </summary>
	public string Params { get; set; }

	/// <summary>
	/// Сформирован ли HTML-отчёт в файловом хранилище
	/// </summary>
	public bool ReportCreated { get; set; }

	/// <summary>
	/// Идентификатор события
	/// </summary>
	public long? EventId { get; set; }

	/// <summary>
	/// Дата начала события
	/// </summary>
	public DateTime? OccurrenceStart { get; set; }
	

	/// <summary>
	/// Дата и время создания записи
	/// </summary>
	public DateTime CreatedAt { get; set; }

	/// <summary>
	/// Количество попыток формирования отчёта
	/// </summary>
	public int ReportAttempts { get; set; }

	/// <summary>
	/// Время следующей попытки создания отчёта
	/// </summary>
	public DateTime? ReportRetryAt { get; set; }


	/// <summary>
	/// Per-recipient delivery state. The report is built once per reminder and then sent to each
	/// recipient separately.
	/// </summary>
	public List<EventReminderRecipient> Recipients { get; set; }
}
