using System.ComponentModel.DataAnnotations;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Events.Entities;

/// <summary>
/// CalendarIds is read only for the scope that names calendars explicitly.
/// </summary>
public sealed class SearchEventsRequest
{
    public User User { get; set; }

    public EventSearchCalendarScope CalendarScope { get; set; }

    /// <summary>
    /// id календарей
    /// Для работы необходимо указать, если тип календарей By
    /// </summary>
    public List<long> CalendarIds { get; set; }

    /// <summary>
    /// Either a preset period or DateFrom/DateTo can bound the search.
    /// </summary>
    public EventSearchPeriodPreset? PeriodPreset { get; set; }

	/// <summary>
	/// Часовой пояс адаптированного поиска
	/// </summary>
	public int? TimeZoneId { get; set; }

    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    /// <summary>
    /// Обычная строка.
    /// Может быть использована как в утилитарных (без поиска по ссылке/лицу), так и не утилитарном поиске
    /// Для утилитарного поиска имеет приоритет перед остальными полями
    /// </summary>
    public string Text { get; set; }

    public string ParticipantQuery { get; set; }

    public string LocationQuery { get; set; }

    /// <summary>
    /// Results matching this text are excluded.
    /// </summary>
    public string ExcludeText { get; set; }

    public int Offset { get; set; }

    /// <summary>
    /// A null Count sets no explicit limit; a null Order leaves sorting to the caller.
    /// </summary>
    public int? Count { get; set; }

    public SortMode? Order { get; set; }
}
