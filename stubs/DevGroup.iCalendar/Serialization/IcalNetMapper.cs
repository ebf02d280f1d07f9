// Stand-in for DevGroup.iCalendar (not served by any registry): maps the DevGroup calendar model to and from Ical.Net.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DevGroup.iCalendar.CalDav.Server.VTimezone;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using IcalAttendee = Ical.Net.DataTypes.Attendee;
using Calendar = Ical.Net.Calendar;

namespace DevGroup.iCalendar.Serialization;

/// <summary>
/// The parsing and writing itself is done by Ical.Net; this class only translates the model.
/// </summary>
internal static class IcalNetMapper
{
    private static readonly (string Code, DayOfWeek Day)[] DayCodes =
    {
        ("MO", DayOfWeek.Monday), ("TU", DayOfWeek.Tuesday), ("WE", DayOfWeek.Wednesday), ("TH", DayOfWeek.Thursday),
        ("FR", DayOfWeek.Friday), ("SA", DayOfWeek.Saturday), ("SU", DayOfWeek.Sunday),
    };

    public static Calendar ToIcal(CalendarDav source)
    {
        var calendar = new Calendar
        {
            Version = string.IsNullOrEmpty(source.Version) ? "2.0" : source.Version,
            ProductId = string.IsNullOrEmpty(source.ProdID) ? "-//DevGroup//iCalendar//EN" : source.ProdID,
        };

        if (source.Method != Method.None)
        {
            calendar.Method = source.Method.ToString().ToUpperInvariant();
        }

        if (source is CalDav.Server.Interfaces.CalendarDavInfo info && !string.IsNullOrEmpty(info.Name))
        {
            // A whole-calendar export carries the calendar's display name.
            calendar.AddProperty("X-WR-CALNAME", info.Name);
        }

        foreach (var tzId in source.Events.Where(e => e != null && !string.IsNullOrEmpty(e.TimeZoneId)).Select(e => e.TimeZoneId).Distinct())
        {
            // Unknown zones are written in UTC instead (see IcsTimeZones.ToCalDateTime), so they need no VTIMEZONE.
            if (IcsTimeZones.TryFindZone(tzId, out _))
            {
                calendar.AddTimeZone(tzId);
            }
        }

        foreach (var item in source.Events)
        {
            if (item != null)
            {
                calendar.Events.Add(ToIcal(item));
            }
        }

        return calendar;
    }

    private static CalendarEvent ToIcal(EventDav source)
    {
        var startDateOnly = source.StartDateWithoutTime || source.IsAllDay;
        var endDateOnly = source.EndDateWithoutTime || source.IsAllDay;
        var result = new CalendarEvent
        {
            Uid = source.UID,
            Summary = source.Summary,
            Description = source.Description,
            Location = source.Location,
            Sequence = source.Sequence,
            DtStamp = new CalDateTime(DateTime.UtcNow, "UTC", true),
        };

        if (source.Start.HasValue)
        {
            result.DtStart = startDateOnly ? IcsTimeZones.ToCalDate(source.Start.Value) : IcsTimeZones.ToCalDateTime(source.Start.Value, source.TimeZoneId);
        }

        if (source.End.HasValue)
        {
            var end = source.End.Value;
            if (endDateOnly)
            {
                // DTEND of an all-day event is exclusive: an event ending on its start day ends the next day.
                if (source.Start.HasValue && end.Date <= source.Start.Value.Date)
                {
                    end = source.Start.Value.Date.AddDays(1);
                }

                result.DtEnd = IcsTimeZones.ToCalDate(end);
            }
            else
            {
                result.DtEnd = IcsTimeZones.ToCalDateTime(end, source.TimeZoneId);
            }
        }

        if (source.RecurrenceId.HasValue)
        {
            result.RecurrenceId = startDateOnly ? IcsTimeZones.ToCalDate(source.RecurrenceId.Value) : IcsTimeZones.ToCalDateTime(source.RecurrenceId.Value, source.TimeZoneId);
        }

        if (source.Created.HasValue)
        {
            result.Created = IcsTimeZones.ToCalDateTime(source.Created.Value);
        }

        if (source.LastModified.HasValue)
        {
            result.LastModified = IcsTimeZones.ToCalDateTime(source.LastModified.Value);
        }

        if (source.Status.HasValue)
        {
            result.Status = source.Status.Value.ToString().ToUpperInvariant();
        }

        if (source.Organizer != null && !string.IsNullOrEmpty(source.Organizer.Email))
        {
            result.Organizer = new Organizer("mailto:" + source.Organizer.Email)
            {
                CommonName = string.IsNullOrEmpty(source.Organizer.Name) ? null : source.Organizer.Name,
            };
        }

        foreach (var attendee in source.Attendees ?? new List<Attendee>())
        {
            if (attendee == null || string.IsNullOrEmpty(attendee.Email))
            {
                continue;
            }

            var item = new IcalAttendee("mailto:" + attendee.Email)
            {
                CommonName = string.IsNullOrEmpty(attendee.Name) ? null : attendee.Name,
                ParticipationStatus = PartStatToText(attendee.PartStat),
                Role = string.IsNullOrEmpty(attendee.Role) ? "REQ-PARTICIPANT" : attendee.Role,
            };
            if (attendee.Rsvp)
            {
                item.Rsvp = true;
            }

            if (attendee.CuType.HasValue)
            {
                item.Type = attendee.CuType.Value.ToString().ToUpperInvariant();
            }

            result.Attendees.Add(item);
        }

        if (source.RRule != null && source.RRule.Frequency is { } frequency && frequency != Frequencies.None)
        {
            result.RecurrenceRules.Add(ToIcal(source.RRule, frequency));
        }

        if (source.ExDate != null)
        {
            foreach (var exDate in source.ExDate)
            {
                result.ExceptionDates.Add(startDateOnly ? IcsTimeZones.ToCalDate(exDate) : IcsTimeZones.ToCalDateTime(exDate, source.TimeZoneId));
            }
        }

        foreach (var attach in source.Attachments ?? new List<AttachDav>())
        {
            if (attach == null)
            {
                continue;
            }

            Attachment item;
            if (attach.Binary != null)
            {
                item = new Attachment(attach.Binary);
            }
            else if (!string.IsNullOrEmpty(attach.Uri))
            {
                item = new Attachment(attach.Uri);
            }
            else
            {
                continue;
            }

            if (!string.IsNullOrEmpty(attach.FmtType))
            {
                item.FormatType = attach.FmtType;
            }

            if (!string.IsNullOrEmpty(attach.FileName))
            {
                item.Parameters.Set("FILENAME", attach.FileName);
                item.Parameters.Set("X-FILENAME", attach.FileName);
            }

            result.Attachments.Add(item);
        }

        if (source.Comments != null)
        {
            foreach (var comment in source.Comments.Where(c => !string.IsNullOrEmpty(c)))
            {
                result.Comments.Add(comment);
            }
        }

        foreach (var alarm in source.Alarms ?? new List<AlarmDav>())
        {
            if (alarm == null || (alarm.Trigger == null && alarm.TriggerDate == null))
            {
                continue;
            }

            var item = new Alarm
            {
                Action = string.IsNullOrEmpty(alarm.Action) ? "DISPLAY" : alarm.Action.ToUpperInvariant(),
                Description = alarm.Description ?? source.Summary ?? "Reminder",
            };
            item.Trigger = alarm.Trigger.HasValue
                ? new Trigger(Duration.FromTimeSpanExact(alarm.Trigger.Value))
                : new Trigger { DateTime = IcsTimeZones.ToCalDateTime(alarm.TriggerDate!.Value) };
            result.Alarms.Add(item);
        }

        return result;
    }

    private static RecurrencePattern ToIcal(Recurrence rule, Frequencies frequency)
    {
        var pattern = new RecurrencePattern(frequency switch
        {
            Frequencies.Secondly => FrequencyType.Secondly,
            Frequencies.Minutely => FrequencyType.Minutely,
            Frequencies.Hourly => FrequencyType.Hourly,
            Frequencies.Daily => FrequencyType.Daily,
            Frequencies.Weekly => FrequencyType.Weekly,
            Frequencies.Monthly => FrequencyType.Monthly,
            _ => FrequencyType.Yearly,
        });

        if (rule.Interval is > 0)
        {
            pattern.Interval = rule.Interval.Value;
        }

        // COUNT and UNTIL exclude each other (RFC 5545); COUNT wins.
        if (rule.Count is > 0)
        {
            pattern.Count = rule.Count;
        }
        else if (rule.Until.HasValue)
        {
            pattern.Until = IcsTimeZones.ToCalDateTime(rule.Until.Value);
        }

        if (rule.ByMonthDay is { Length: > 0 })
        {
            pattern.ByMonthDay = rule.ByMonthDay.ToList();
        }

        if (rule.ByMonth is { Length: > 0 })
        {
            pattern.ByMonth = rule.ByMonth.ToList();
        }

        if (rule.ByDay is { Length: > 0 })
        {
            pattern.ByDay = ParseByDay(rule.ByDay);
        }

        return pattern;
    }

    /// <summary>
    /// Reads BYDAY entries: "MO", "2TU", "-1FR"; a bare number ("2", "-1") sets the week number of the day
    /// codes after it, and a bare minus ("-TU") means the last week unless a number was given.
    /// </summary>
    internal static List<WeekDay> ParseByDay(IEnumerable<string> entries)
    {
        var result = new List<WeekDay>();
        int? pendingOffset = null;
        foreach (var raw in entries)
        {
            var entry = raw?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(entry))
            {
                continue;
            }

            if (int.TryParse(entry, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
            {
                pendingOffset = number;
                continue;
            }

            var code = entry[^2..];
            var day = DayCodes.FirstOrDefault(x => x.Code == code);
            if (day.Code == null)
            {
                continue;
            }

            var prefix = entry[..^2];
            int? offset = pendingOffset;
            if (prefix == "-")
            {
                offset = pendingOffset ?? -1;
            }
            else if (prefix.Length > 0 && int.TryParse(prefix, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
            {
                offset = parsed;
            }

            result.Add(offset is { } value && value != 0 ? new WeekDay(day.Day, value) : new WeekDay(day.Day));
        }

        return result;
    }

    public static CalendarDav FromIcal(Calendar source)
    {
        var result = new CalendarDav
        {
            Version = source.Version,
            ProdID = source.ProductId,
            Method = ParseMethod(source.Method),
            Events = new List<EventDav>(),
        };

        foreach (var item in source.Events)
        {
            result.Events.Add(FromIcal(item));
        }

        return result;
    }

    private static EventDav FromIcal(CalendarEvent source)
    {
        var result = new EventDav
        {
            UID = source.Uid,
            Summary = source.Summary,
            Description = source.Description,
            Location = source.Location,
            Sequence = source.Sequence,
            Status = ParseStatus(source.Status),
        };

        if (source.DtStart != null)
        {
            result.Start = IcsTimeZones.ToDateTime(source.DtStart);
            result.StartDateWithoutTime = !source.DtStart.HasTime;
            result.IsAllDay = !source.DtStart.HasTime;
            if (source.DtStart.HasTime && !source.DtStart.IsUtc && !string.IsNullOrEmpty(source.DtStart.TzId))
            {
                result.TimeZoneId = source.DtStart.TzId;
            }
        }

        if (source.DtEnd != null)
        {
            result.End = IcsTimeZones.ToDateTime(source.DtEnd);
            result.EndDateWithoutTime = !source.DtEnd.HasTime;
        }
        else if (source.DtStart != null && source.Duration is { } duration)
        {
            var end = source.DtStart.Add(duration);
            result.End = IcsTimeZones.ToDateTime(end);
            result.EndDateWithoutTime = !end.HasTime;
        }
        else if (source.DtStart != null && !source.DtStart.HasTime)
        {
            // An all-day event without DTEND lasts one day.
            result.End = result.Start!.Value.AddDays(1);
            result.EndDateWithoutTime = true;
        }

        if (source.RecurrenceId != null)
        {
            result.RecurrenceId = IcsTimeZones.ToDateTime(source.RecurrenceId);
        }

        if (source.Created != null)
        {
            result.Created = IcsTimeZones.ToDateTime(source.Created);
        }

        if (source.LastModified != null)
        {
            result.LastModified = IcsTimeZones.ToDateTime(source.LastModified);
        }

        if (source.Organizer?.Value != null)
        {
            result.Organizer = new ContactDav
            {
                Email = MailFromUri(source.Organizer.Value),
                Name = source.Organizer.CommonName,
            };
        }

        foreach (var attendee in source.Attendees)
        {
            if (attendee?.Value == null)
            {
                continue;
            }

            result.Attendees.Add(new Attendee
            {
                Email = MailFromUri(attendee.Value),
                Name = attendee.CommonName,
                PartStat = ParsePartStat(attendee.ParticipationStatus),
                Rsvp = attendee.Rsvp,
                CuType = ParseCuType(attendee.Type),
                Role = attendee.Role,
            });
        }

        var rule = source.RecurrenceRules.FirstOrDefault();
        if (rule != null)
        {
            result.RRule = new Recurrence
            {
                Frequency = rule.Frequency switch
                {
                    FrequencyType.Secondly => Frequencies.Secondly,
                    FrequencyType.Minutely => Frequencies.Minutely,
                    FrequencyType.Hourly => Frequencies.Hourly,
                    FrequencyType.Daily => Frequencies.Daily,
                    FrequencyType.Weekly => Frequencies.Weekly,
                    FrequencyType.Monthly => Frequencies.Monthly,
                    FrequencyType.Yearly => Frequencies.Yearly,
                    _ => Frequencies.None,
                },
                Interval = rule.Interval,
                Count = rule.Count,
                Until = rule.Until != null ? IcsTimeZones.ToDateTime(rule.Until) : null,
                ByMonthDay = rule.ByMonthDay is { Count: > 0 } ? rule.ByMonthDay.ToArray() : null,
                ByMonth = rule.ByMonth is { Count: > 0 } ? rule.ByMonth.ToArray() : null,
                ByDay = rule.ByDay is { Count: > 0 }
                    ? rule.ByDay.Select(d => (d.Offset is { } o && o != 0 ? o.ToString(CultureInfo.InvariantCulture) : string.Empty) + DayCodes.First(x => x.Day == d.DayOfWeek).Code).ToArray()
                    : null,
            };
        }

        var exDates = source.ExceptionDates?.GetAllDates().ToList();
        if (exDates is { Count: > 0 })
        {
            result.ExDate = exDates.Select(IcsTimeZones.ToDateTime).ToList();
        }

        foreach (var attach in source.Attachments)
        {
            if (attach == null)
            {
                continue;
            }

            var fileName = attach.Parameters.Get("FILENAME") ?? attach.Parameters.Get("X-FILENAME");
            if (attach.Data != null)
            {
                result.Attachments.Add(new AttachDav
                {
                    Encoding = "BASE64",
                    Value = "BINARY",
                    Binary = attach.Data,
                    FmtType = attach.FormatType,
                    FileName = fileName,
                    FileHash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Convert.ToBase64String(attach.Data)))),
                });
            }
            else if (attach.Uri != null)
            {
                result.Attachments.Add(new AttachDav
                {
                    Uri = attach.Uri.ToString(),
                    FmtType = attach.FormatType,
                    FileName = fileName,
                });
            }
        }

        if (source.Comments is { Count: > 0 })
        {
            result.Comments = source.Comments.ToList();
        }

        foreach (var alarm in source.Alarms)
        {
            var trigger = alarm.Trigger;
            if (trigger == null)
            {
                continue;
            }

            result.Alarms.Add(new AlarmDav
            {
                Action = alarm.Action,
                Description = alarm.Description,
                Trigger = trigger.IsRelative && trigger.Duration.HasValue ? trigger.Duration.Value.ToTimeSpanUnspecified() : null,
                TriggerDate = !trigger.IsRelative && trigger.DateTime != null ? IcsTimeZones.ToDateTime(trigger.DateTime) : null,
            });
        }

        return result;
    }

    private static string MailFromUri(Uri uri)
    {
        var text = uri.IsAbsoluteUri && uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase)
            ? Uri.UnescapeDataString(uri.OriginalString.Substring(uri.OriginalString.IndexOf(':') + 1))
            : uri.OriginalString;
        return text.Trim();
    }

    internal static string PartStatToText(AttendeePartStat value) => value switch
    {
        AttendeePartStat.ACCEPTED => "ACCEPTED",
        AttendeePartStat.DECLINED => "DECLINED",
        AttendeePartStat.TENTATIVE => "TENTATIVE",
        AttendeePartStat.DELEGATED => "DELEGATED",
        AttendeePartStat.COMPLETED => "COMPLETED",
        AttendeePartStat.IN_PROCESS => "IN-PROCESS",
        _ => "NEEDS-ACTION",
    };

    internal static AttendeePartStat ParsePartStat(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "ACCEPTED" => AttendeePartStat.ACCEPTED,
        "DECLINED" => AttendeePartStat.DECLINED,
        "TENTATIVE" => AttendeePartStat.TENTATIVE,
        "DELEGATED" => AttendeePartStat.DELEGATED,
        "COMPLETED" => AttendeePartStat.COMPLETED,
        "IN-PROCESS" => AttendeePartStat.IN_PROCESS,
        _ => AttendeePartStat.NEEDS_ACTION,
    };

    private static CalendarUseType? ParseCuType(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "INDIVIDUAL" => CalendarUseType.INDIVIDUAL,
        "GROUP" => CalendarUseType.GROUP,
        "RESOURCE" => CalendarUseType.RESOURCE,
        "ROOM" => CalendarUseType.ROOM,
        _ => CalendarUseType.UNKNOWN,
    };

    private static Statuses? ParseStatus(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "TENTATIVE" => Statuses.TENTATIVE,
        "CONFIRMED" => Statuses.CONFIRMED,
        "CANCELLED" => Statuses.CANCELLED,
        _ => null,
    };

    private static Method ParseMethod(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Enum.TryParse<Method>(value.Trim().Replace("-", string.Empty), true, out var method) ? method : Method.None;
}
