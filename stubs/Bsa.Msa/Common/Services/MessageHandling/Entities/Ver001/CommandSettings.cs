// Stand-in for the outside library Bsa.Msa (not served by any package registry): the settings of one
// scheduled command as written in the "services" configuration (format version 1).

using System.Globalization;
using Bsa.Msa.Common.Settings;

namespace Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;

/// <summary>
/// One entry of a service's "commands" list: the command type, when it runs, and its attributes.
/// Schedule attributes (read by the command scheduler, also visible to the command):
/// "interval" (TimeSpan such as "01:00:00", or seconds) runs it repeatedly;
/// "time" ("HH:mm" or "HH:mm:ss", local time) runs it once a day at that time;
/// "days" (seven 0/1 characters, Monday first) limits the days it runs on;
/// "runOnStart" (bool) also runs it once when the program starts; "enabled" (bool, default true).
/// With neither interval nor time the command runs once, at start.
/// </summary>
public class CommandSettings : AttributeSettings
{
    public CommandSettings(string type, IEnumerable<KeyValuePair<string, string>> attributes = null)
        : base(type, attributes)
    {
        Type = type;
    }

    /// <summary>Command type as written: full name, short name or assembly-qualified name.</summary>
    public string Type { get; }

    public bool Enabled => this.GetAttBoolValue("enabled", true);

    public bool RunOnStart => this.GetAttBoolValue("runOnStart");

    /// <summary>The repeat interval, or null when none is set.</summary>
    public TimeSpan? Interval
    {
        get
        {
            var value = GetAttribute("interval");
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // "01:30:00" is a TimeSpan; a bare number is seconds.
            if (value.Contains(':') && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var interval))
            {
                return interval > TimeSpan.Zero ? interval : null;
            }

            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : null;
        }
    }

    /// <summary>The daily start time, or null when none is set.</summary>
    public TimeSpan? TimeOfDay
    {
        get
        {
            var value = GetAttribute("time");
            return !string.IsNullOrWhiteSpace(value)
                   && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time)
                   && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
                ? time
                : null;
        }
    }

    /// <summary>Whether the command may run on <paramref name="day"/> ("days" mask; no mask means every day).</summary>
    public bool RunsOn(DayOfWeek day)
    {
        var mask = GetAttribute("days");
        if (string.IsNullOrWhiteSpace(mask))
        {
            return true;
        }

        mask = mask.Trim();
        // Monday is the first character, Sunday the seventh.
        var index = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
        return index < mask.Length && mask[index] == '1';
    }

    /// <summary>Whether this entry names <paramref name="type"/>.</summary>
    public bool IsFor(Type type) => TypeNameMatch.Matches(Type, type);
}
