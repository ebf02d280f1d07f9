/*
 * Computes sprint capacity in hours, per member and for the sprint, from project settings,
 * inclusion rules, a work calendar and absences. Calculate builds the sprint's day list and
 * calendar lookup. For each candidate it then takes a frozen snapshot row if the sprint has a
 * snapshot, or otherwise derives inclusion, allocation and hours per day through ResolveByProject.
 * A sprint-level override can then replace any of those fields. GetDayHours supplies each day's
 * hours to both the working-day counts and the per-member capacity loop. Absences are subtracted
 * day by day before allocation and focus factor scale the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects
{
    public static class ProjectCapacityCalculator
    {
        /// <summary>
        /// Percentage base: an allocation or focus factor equal to this scales capacity by exactly
        /// 1, and Calculate divides both by it.
        /// </summary>
        public const int DefaultFocusFactor = 100;
        public const decimal DefaultHoursPerDay = 8m;

        /// <summary>
        /// One person who may count toward capacity. HasTasks and IsParticipant matter only when no
        /// member or position rule decides inclusion.
        /// </summary>
        public sealed class Candidate
        {
            public long UserId { get; set; }
            public string Name { get; set; }
            public bool HasTasks { get; set; }
            public bool IsParticipant { get; set; }
            /// <summary>
            /// Raw position names; ResolveByProject normalizes them before looking up position
            /// rules.
            /// </summary>
            public List<string> Positions { get; set; } = new List<string>();
        }

        /// <summary>
        /// Inputs for one sprint. Every collection may be null and is then treated as empty.
        /// </summary>
        public sealed class SprintContext
        {
            public ProjectCapacitySettingsEntity Settings { get; set; }
            public IEnumerable<ProjectCapacityPositionRuleEntity> PositionRules { get; set; }
            public IEnumerable<ProjectCapacityMemberEntity> MemberRules { get; set; }
            public IEnumerable<SprintCapacityMemberEntity> SprintRules { get; set; }
            /// <summary>
            /// Only when this is non-null are SnapshotMembers used; without it they are ignored and
            /// every candidate is resolved from project rules.
            /// </summary>
            public SprintCapacitySnapshotEntity Snapshot { get; set; }
            public IEnumerable<SprintCapacitySnapshotMemberEntity> SnapshotMembers { get; set; }
            public DateTime? Start { get; set; }
            public DateTime? End { get; set; }
            /// <summary>
            /// Only the date part is used; working days on or after it count as remaining.
            /// </summary>
            public DateTime Today { get; set; }
            public IEnumerable<WorkCalendarDayEntity> Calendar { get; set; }
            public IEnumerable<UserAbsenceEntity> Absences { get; set; }
        }

        /// <summary>
        /// Available is false when Start or End is missing or End precedes Start; then there are no
        /// days, so day counts are zero and no hours accumulate.
        /// </summary>
        public sealed class SprintResult
        {
            public bool Available { get; set; }
            public int WorkingDays { get; set; }
            public int RemainingWorkingDays { get; set; }
            public decimal HoursPerDay { get; set; }
            public int FocusFactor { get; set; }
            public List<ProjectCapacityMember> Members { get; set; } = new List<ProjectCapacityMember>();
        }

        /// <summary>
        /// Collapses whitespace runs and lowercases, so "  Senior   Dev " becomes "senior dev";
        /// blank or null input yields null.
        /// </summary>
        public static string NormalizePosition(string position)
        {
            return string.IsNullOrWhiteSpace(position)
                ? null
                : string.Join(" ", position.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }

        /// <summary>
        /// With no calendar only weekends are excluded, so Monday through the following Sunday
        /// gives 5. Both ends are inclusive.
        /// </summary>
        public static int CountWorkingDays(DateTime start, DateTime end)
        {
            return Days(start, end).Count(x => GetDayHours(x, 1m, null) > 0m);
        }

        /// <summary>
        /// Without a calendar entry, Saturday and Sunday give 0. With an entry the weekday is
        /// ignored: a holiday gives 0, a short day without Hours gives one hour less (8 becomes 7),
        /// and explicit Hours are capped at hoursPerDay.
        /// </summary>
        public static decimal GetDayHours(DateTime day, decimal hoursPerDay, WorkCalendarDayEntity calendarDay)
        {
            if (calendarDay == null)
                return day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday
                    ? 0m : hoursPerDay;

            return (WorkCalendarDayType)calendarDay.DayType == WorkCalendarDayType.Holiday
                ? 0m
                : (WorkCalendarDayType)calendarDay.DayType == WorkCalendarDayType.Short
                    ? Math.Min(hoursPerDay, calendarDay.Hours ?? Math.Max(0m, hoursPerDay - 1m))
                    : Math.Min(hoursPerDay, calendarDay.Hours ?? hoursPerDay);
        }

        /// <summary>
        /// Inclusion comes first from an explicit member rule, then from matched position rules,
        /// then from the unmatched mode. Allocation comes from the member rule, then the highest
        /// allocation among included position rules, then 100.
        /// </summary>
        public static SprintCapacitySnapshotMemberEntity ResolveByProject(Candidate candidate, SprintContext context)
        {
            var settings = context.Settings;
            var unmatched = (ProjectCapacityUnmatchedMode)(settings?.UnmatchedMode ?? 0);
            // With duplicate keys the last rule wins. Keys are compared as stored against
            // normalized candidate positions.
            var rules = (context.PositionRules ?? Enumerable.Empty<ProjectCapacityPositionRuleEntity>())
                .GroupBy(x => x.PositionKey)
                .ToDictionary(x => x.Key, x => x.Last());
            // With several rows for one user the last one applies.
            var member = (context.MemberRules ?? Enumerable.Empty<ProjectCapacityMemberEntity>())
                .LastOrDefault(x => x.UserId == candidate.UserId);
            var result = new SprintCapacitySnapshotMemberEntity
            {
                UserId = candidate.UserId,
                Allocation = DefaultFocusFactor,
                HoursPerDay = member?.HoursPerDay ?? settings?.HoursPerDay ?? DefaultHoursPerDay
            };
            var positionRules = (candidate.Positions ?? new List<string>())
                .Select(NormalizePosition)
                .Where(x => x != null && rules.ContainsKey(x))
                .Select(x => rules[x])
                .ToList();
            if (member?.IsIncluded != null)
            {
                result.IsIncluded = member.IsIncluded.Value;
                result.Reason = (int)ProjectCapacityReason.Member;
            }
            else if (positionRules.Count > 0)
            {
                // One included rule is enough: positions "dev" (excluded) and "qa" (included) make
                // the member included.
                result.IsIncluded = positionRules.Any(x => x.IsIncluded);
                result.Reason = (int)ProjectCapacityReason.Position;
            }
            else
            {
                // Never excludes everyone; Always includes participants or people with tasks; any
                // other mode, including the zero value used without settings, requires tasks.
                result.IsIncluded = unmatched == ProjectCapacityUnmatchedMode.Never ? false
                    : unmatched == ProjectCapacityUnmatchedMode.Always
                        ? candidate.IsParticipant || candidate.HasTasks : candidate.HasTasks;
                // With no project settings at all the reason is Default rather than Unmatched, though
                // the unmatched mode then falls back to its zero value.
                result.Reason = settings == null ? (int)ProjectCapacityReason.Default : (int)ProjectCapacityReason.Unmatched;
            }
            // Only included rules supply allocation, even when a member rule set inclusion; e.g.
            // included rules at 50 and 80 give 80.
            var includedRules = positionRules.Where(x => x.IsIncluded).ToList();
            if (member?.Allocation != null) result.Allocation = member.Allocation.Value;
            else if (includedRules.Count > 0) result.Allocation = includedRules.Max(x => x.Allocation);
            return result;
        }

        /// <summary>
        /// Candidates are processed independently, and the result lists one member per candidate,
        /// including excluded ones.
        /// </summary>
        public static SprintResult Calculate(IEnumerable<Candidate> candidates, SprintContext context)
        {
            // This HoursPerDay is reported for the sprint only; member hours come from each
            // resolved row or override.
            var result = new SprintResult
            {
                HoursPerDay = context.Snapshot?.HoursPerDay ?? context.Settings?.HoursPerDay ?? 8m,
                FocusFactor = context.Snapshot?.FocusFactor ?? context.Settings?.FocusFactor ?? DefaultFocusFactor
            };
            var calendar = (context.Calendar ?? Enumerable.Empty<WorkCalendarDayEntity>())
                .GroupBy(x => x.Date.Date)
                .ToDictionary(x => x.Key, x => x.Last());
            var days = new List<DateTime>();
            if (context.Start != null && context.End != null && context.End.Value.Date >= context.Start.Value.Date)
            {
                result.Available = true;
                days = Days(context.Start.Value, context.End.Value).ToList();
            }
            var today = context.Today.Date;
            // Probing with 1 hour counts a day as working whenever GetDayHours returns more than
            // zero for it.
            result.WorkingDays = days.Count(x => GetDayHours(x, 1m, calendar.GetValueOrDefault(x)) > 0m);
            result.RemainingWorkingDays = days.Count(x => x >= today && GetDayHours(x, 1m, calendar.GetValueOrDefault(x)) > 0m);
            // Saved rows are keyed by user, last row winning, and consulted only when a snapshot
            // exists.
            var saved = context.Snapshot == null ? new Dictionary<long, SprintCapacitySnapshotMemberEntity>()
                : (context.SnapshotMembers ?? Enumerable.Empty<SprintCapacitySnapshotMemberEntity>())
                    .GroupBy(x => x.UserId).ToDictionary(x => x.Key, x => x.Last());
            var overrides = (context.SprintRules ?? Enumerable.Empty<SprintCapacityMemberEntity>())
                .GroupBy(x => x.UserId).ToDictionary(x => x.Key, x => x.Last());
            var absences = (context.Absences ?? Enumerable.Empty<UserAbsenceEntity>())
                .GroupBy(x => x.UserId).ToDictionary(x => x.Key, x => x.ToList());
            foreach (var candidate in candidates)
            {
                // TryGetValue leaves frozen null on a miss, which is what marks the member as not
                // frozen below.
                var resolved = saved.TryGetValue(candidate.UserId, out var frozen) ? frozen
                    : ResolveByProject(candidate, context);
                var member = new ProjectCapacityMember
                {
                    UserId = candidate.UserId,
                    Name = candidate.Name,
                    Positions = candidate.Positions ?? new List<string>(),
                    HasTasks = candidate.HasTasks,
                    IsParticipant = candidate.IsParticipant,
                    IsIncluded = resolved.IsIncluded,
                    Reason = (ProjectCapacityReason)resolved.Reason,
                    Allocation = resolved.Allocation,
                    HoursPerDay = resolved.HoursPerDay,
                    IsFrozen = frozen != null
                };
                // The override applies on top of both frozen and freshly resolved rows, field by
                // field. Reason becomes Sprint only when it sets inclusion.
                if (overrides.TryGetValue(candidate.UserId, out var sprint))
                {
                    member.SprintRule = new ProjectCapacityMemberRule
                    {
                        UserId = sprint.UserId,
                        IsIncluded = sprint.IsIncluded,
                        Allocation = sprint.Allocation,
                        HoursPerDay = sprint.HoursPerDay
                    };
                    if (sprint.IsIncluded != null)
                    {
                        member.IsIncluded = sprint.IsIncluded.Value;
                        member.Reason = ProjectCapacityReason.Sprint;
                    }
                    if (sprint.Allocation != null) member.Allocation = sprint.Allocation.Value;
                    if (sprint.HoursPerDay != null) member.HoursPerDay = sprint.HoursPerDay.Value;
                }
                var absence = absences.GetValueOrDefault(candidate.UserId) ?? new List<UserAbsenceEntity>();
                decimal capacity = 0, remaining = 0, absenceHours = 0;
                foreach (var day in days)
                {
                    var hours = GetDayHours(day, member.HoursPerDay, calendar.GetValueOrDefault(day));
                    if (hours <= 0) continue;
                    // Overlapping absences add up: on an 8-hour day, a 4-hour absence plus one
                    // without HoursPerDay deduct 12, capped to 8 below, leaving 0.
                    var deduction = absence.Where(x => x.StartDate.Date <= day && x.EndDate.Date >= day)
                        .Sum(x => x.HoursPerDay ?? hours);
                    var available = Math.Min(hours, deduction);
                    absenceHours += available;
                    capacity += hours - available;
                    // Today itself counts as remaining.
                    if (day >= today) remaining += hours - available;
                }
                // Absence hours are reported for excluded members too. Math.Round uses banker's
                // rounding at midpoints.
                member.AbsenceHours = Math.Round(absenceHours, 1);
                if (member.IsIncluded)
                {
                    // Example: 72 available hours, allocation 50 and focus factor 80 give factor
                    // 0.5 × 0.8 = 0.4, so capacity is 28.8.
                    var factor = member.Allocation / (decimal)DefaultFocusFactor
                        * result.FocusFactor / (decimal)DefaultFocusFactor;
                    member.Capacity = Math.Round(capacity * factor, 1);
                    member.RemainingCapacity = Math.Round(remaining * factor, 1);
                }
                result.Members.Add(member);
            }
            // Included members come first because true sorts above false descending. Equal names
            // are kept in a stable order by UserId.
            result.Members = result.Members.OrderByDescending(x => x.IsIncluded)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.UserId).ToList();
            return result;
        }

        private static IEnumerable<DateTime> Days(DateTime start, DateTime end)
        {
            // Yields each calendar date from start to end inclusive, ignoring time of day. Nothing
            // is yielded when end precedes start.
            for (var day = start.Date; day <= end.Date; day = day.AddDays(1)) yield return day;
        }
    }
}
