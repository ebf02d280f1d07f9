/*
 * Turns supervisorctl status text into the same UnitProperties rows that SystemctlShowParser
 * produces, so supervisor programs and systemd units can be reported together. Each line is
 * matched on its own: LineRegex takes the name and state, and the pid and uptime are pulled from
 * the trailing info text. Only RUNNING rows get a start time and pid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring
{
    // Parses `supervisorctl status` lines:
    //   <program-name>  <STATE>  [<info>]
    //   name             RUNNING  pid 3016827, uptime 147 days, 22:51:34
    // Units are named "supervisor:<program-name>" so they never collide with systemctl units.
    public static class SupervisorctlStatusParser
    {
        /// <summary>
        /// The state must be uppercase letters, so blank or header lines are skipped; the info
        /// group is optional, so a bare "name STOPPED" still matches.
        /// </summary>
        private static readonly Regex LineRegex = new Regex(
            @"^(?<name>\S+)\s+(?<state>[A-Z]+)(?:\s+(?<info>.*))?$",
            RegexOptions.Compiled);

        private static readonly Regex PidRegex = new Regex(@"pid\s+(?<pid>\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Days are optional and accept "day" or "days", so both "uptime 0:05:12" and "uptime 1
        /// day, 3:00:00" match.
        /// </summary>
        private static readonly Regex UptimeRegex = new Regex(
            @"uptime\s+(?:(?<days>\d+)\s+days?,\s*)?(?<h>\d+):(?<m>\d{2}):(?<s>\d{2})",
            RegexOptions.Compiled);

        public static IReadOnlyDictionary<string, SystemctlShowParser.UnitProperties> Parse(string output, DateTime nowUtc)
        {
            var result = new Dictionary<string, SystemctlShowParser.UnitProperties>(StringComparer.OrdinalIgnoreCase);
            // Null output yields an empty dictionary; Trim below removes any '\r' left by
            // splitting on '\n'.
            var lines = (output ?? string.Empty).Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                var match = LineRegex.Match(line);
                if (!match.Success)
                    continue;

                // Grouped programs are rendered as "group:program" — strip the group prefix
                // so the row is keyed by the program name.
                var fullName = match.Groups["name"].Value;
                // "web:worker" is keyed "worker" while Unit keeps "supervisor:web:worker"; two
                // groups with the same program name collide and the later line wins.
                var name = fullName.Contains(':') ? fullName.Substring(fullName.LastIndexOf(':') + 1) : fullName;
                var stateToken = match.Groups["state"].Value;
                var info = match.Groups["info"].Value;

                var pidMatch = PidRegex.Match(info);
                var uptimeMatch = UptimeRegex.Match(info);

                // uptime is how long the process has been running; Since is derived as nowUtc - uptime.
                DateTime? since = null;
                if (stateToken == "RUNNING" && uptimeMatch.Success)
                {
                    var days = uptimeMatch.Groups["days"].Success ? int.Parse(uptimeMatch.Groups["days"].Value, CultureInfo.InvariantCulture) : 0;
                    var h = int.Parse(uptimeMatch.Groups["h"].Value, CultureInfo.InvariantCulture);
                    var m = int.Parse(uptimeMatch.Groups["m"].Value, CultureInfo.InvariantCulture);
                    var s = int.Parse(uptimeMatch.Groups["s"].Value, CultureInfo.InvariantCulture);
                    var uptime = new TimeSpan(days, h, m, s);
                    // Example: "uptime 147 days, 22:51:34" gives TimeSpan(147, 22, 51, 34), and
                    // Since is nowUtc moved back by that span, marked UTC whatever nowUtc's Kind.
                    since = DateTime.SpecifyKind(nowUtc - uptime, DateTimeKind.Utc);
                }

                // IsLoaded is true for every row; MainPid is kept only for RUNNING rows whose pid
                // fits an int, since TryParse yields null instead of throwing.
                result[name] = new SystemctlShowParser.UnitProperties
                {
                    Unit = "supervisor:" + fullName,
                    IsLoaded = true,
                    State = ToState(stateToken),
                    SubState = stateToken.ToLowerInvariant(),
                    Since = since,
                    MainPid = stateToken == "RUNNING" && pidMatch.Success && int.TryParse(pidMatch.Groups["pid"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPid) ? parsedPid : (int?)null,
                };
            }

            return result;
        }

        /// <summary>
        /// Matching is case-sensitive on the exact uppercase tokens; any other token maps to
        /// Unknown.
        /// </summary>
        public static SystemServiceState ToState(string state)
        {
            switch (state)
            {
                case "RUNNING":
                    return SystemServiceState.Active;
                case "STOPPED":
                case "EXITED":
                    return SystemServiceState.Inactive;
                case "BACKOFF":
                case "FATAL":
                    return SystemServiceState.Failed;
                case "STARTING":
                case "STOPPING":
                    return SystemServiceState.Changing;
                default:
                    return SystemServiceState.Unknown;
            }
        }
    }
}
