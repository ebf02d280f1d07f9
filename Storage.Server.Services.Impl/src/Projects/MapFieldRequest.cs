/*
 * Mutable parameter object that pairs a task model with the field to map and with the URL, time
 * zone, culture and return-original flag; callers must set its null! references.
 */
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

public sealed class MapFieldRequest
{
    public ProjectTaskFieldName Field { get; set; }
    public ProjectTaskModel Item { get; set; } = null!;
    public string Url { get; set; } = null!;
    public CalendarTimeZone TimeZone { get; set; } = null!;
    public string Culture { get; set; } = null!;
    public bool IsReturnOriginal { get; set; }
}
