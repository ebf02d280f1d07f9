/*
 * Converts systemctl show output into UnitProperties keyed case-insensitively by unit name. Parse
 * gathers KEY=VALUE lines into one shared block dictionary and passes it to AddBlock at each blank
 * line and once at the end. AddBlock builds a row from the block and clears it for the next unit.
 * UnitProperties is also the row type SupervisorctlStatusParser returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring
{
    // Parses the blank-line separated KEY=VALUE blocks emitted by:
    //   systemctl show <units...> --property=Id,LoadState,ActiveState,SubState,ActiveEnterTimestamp,MainPID
    public static class SystemctlShowParser
    {
        public static Dictionary<string, UnitProperties> Parse(string output)
        {
            var result = new Dictionary<string, UnitProperties>(StringComparer.OrdinalIgnoreCase);
            var block = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = (output ?? string.Empty).Split('\n');
            foreach (var rawLine in lines)
            {
                // Only '\r' is trimmed, so CRLF output still gives empty separator lines, but a
                // line of spaces is not a separator.
                var line = rawLine.TrimEnd('\r');
                if (line.Length == 0)
                {
                    AddBlock(block, result);
                    continue;
                }

                var eq = line.IndexOf('=');
                // Skips lines with no '=' or an empty key; the value is everything after the first
                // '=', and a repeated key keeps its last value.
                if (eq <= 0)
                    continue;

                block[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            // Flushes a final block not followed by a blank line; an empty block is just cleared.
            AddBlock(block, result);
            return result;
        }

        public static SystemServiceState ToState(string activeState)
        {
            switch (activeState)
            {
                case "active":
                case "reloading":
                    return SystemServiceState.Active;
                case "inactive":
                    return SystemServiceState.Inactive;
                case "failed":
                    return SystemServiceState.Failed;
                case "activating":
                case "deactivating":
                    return SystemServiceState.Changing;
                // A missing ActiveState arrives as null and lands here.
                default:
                    return SystemServiceState.Unknown;
            }
        }

        private static void AddBlock(Dictionary<string, string> block, Dictionary<string, UnitProperties> result)
        {
            // A block without an Id yields no row but is still cleared below, so its keys cannot
            // leak into the next unit.
            if (block.TryGetValue("Id", out var id) && !string.IsNullOrEmpty(id))
            {
                block.TryGetValue("LoadState", out var loadState);
                block.TryGetValue("ActiveState", out var activeState);
                block.TryGetValue("SubState", out var subState);
                block.TryGetValue("ActiveEnterTimestamp", out var timestamp);
                block.TryGetValue("MainPID", out var mainPid);

                // nginx.service is stored as nginx; other suffixes such as .socket stay.
                var unit = id.EndsWith(".service", StringComparison.OrdinalIgnoreCase)
                    ? id.Substring(0, id.Length - ".service".Length)
                    : id;

                // Missing keys leave IsLoaded false and State Unknown; a MainPID of 0 or one that
                // does not parse becomes null.
                result[unit] = new UnitProperties
                {
                    Unit = unit,
                    IsLoaded = loadState == "loaded",
                    State = ToState(activeState),
                    SubState = subState,
                    Since = ParseTimestamp(timestamp),
                    MainPid = int.TryParse(mainPid, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) && pid > 0 ? pid : (int?)null,
                };
            }
            block.Clear();
        }

        // Timestamps look like: "Sat 2026-07-11 17:12:54 UTC" or "Sat 2026-07-11 17:12:54 YEKT".
        // "UTC" is the only value we treat as zero-offset; any other abbreviation (YEKT, MSK, EET, …) means local time.
        private static DateTime? ParseTimestamp(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // parts[0] is the weekday and is ignored; parts[3], if present, is the zone
            // abbreviation.
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return null;

            if (!DateTime.TryParseExact(parts[1] + " " + parts[2], "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp))
                return null;

            // The abbreviation is not looked up: a non-UTC or missing zone is read in this
            // process's local zone, so 17:12:54 on a UTC+5 host becomes 12:12:54 UTC.
            return parts.Length > 3 && parts[3] == "UTC"
                ? DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
                : DateTime.SpecifyKind(timestamp, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// Since is always UTC and MainPid is null when no process id applies.
        /// </summary>
        public sealed class UnitProperties
        {
            public string Unit { get; init; }

            public bool IsLoaded { get; init; }

            public SystemServiceState State { get; init; }

            public string SubState { get; init; }

            public DateTime? Since { get; init; }

            public int? MainPid { get; init; }
        }
    }
}
