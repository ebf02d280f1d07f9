/*
 * Finds the intervals where two or more participants edit at once. It puts every period's start
 * and end into one event list, sorts it by time and sweeps through it. Any change in who is active
 * closes the current segment, so each segment has one fixed set of participants. CreateEventKey
 * and TryGetEventRange encode a segment's bounds and read them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Вычисляет интервалы одновременного редактирования документа.
    /// </summary>
    public static class DocumentWorkPeriodCalculator
    {
        /// <summary>
        /// Возвращает интервалы с одинаковым составом двух и более участников.
        /// </summary>
        /// <remarks>Свободные моменты внутри всего диапазона не считаются одновременным редактированием.</remarks>
        public static IReadOnlyList<DocumentWorkCollabSegment> Calculate(IReadOnlyList<DocumentWorkPeriod> periods)
        {
            if (periods == null || periods.Count == 0)
            {
                return Array.Empty<DocumentWorkCollabSegment>();
            }

            var events = new List<WorkEvent>(periods.Count * 2);
            foreach (var period in periods)
            {
                // Null, keyless and zero- or negative-length periods add no events and never count
                // toward overlap.
                if (period == null
                    || string.IsNullOrWhiteSpace(period.ParticipantKey)
                    || period.End <= period.Start)
                {
                    continue;
                }

                events.Add(new WorkEvent(period.Start, true, period));
                events.Add(new WorkEvent(period.End, false, period));
            }

            // Ends sort before starts at the same instant, so periods 10–12 and 12–14 do not
            // overlap.
            events.Sort(CompareEvents);

            // Keyed by ParticipantKey: periods with the same key count as one participant, a later
            // start replaces the stored period, and an end removes the key.
            var active = new Dictionary<string, DocumentWorkPeriod>(StringComparer.Ordinal);
            DateTime? segmentStart = null;
            var segments = new List<DocumentWorkCollabSegment>();
            foreach (var current in events)
            {
                // The interval since the last membership change is emitted before the event is
                // applied, and Time > segmentStart drops zero-length pieces. Example: A 10–12, B
                // 11–13 and C 11:30–12:30 give [11,11:30] {A,B}, [11:30,12] {A,B,C} and [12,12:30]
                // {B,C}.
                if (active.Count >= 2 && segmentStart.HasValue && current.Time > segmentStart.Value)
                {
                    // Participants are copied and sorted ordinally, so CreateEventKey always joins
                    // the same set in the same order.
                    segments.Add(new DocumentWorkCollabSegment
                    {
                        Start = segmentStart.Value,
                        End = current.Time,
                        Participants = active
                            .Values
                            .OrderBy(x => x.ParticipantKey, StringComparer.Ordinal)
                            .ToList()
                    });
                }

                if (current.IsStart)
                {
                    active[current.Period.ParticipantKey] = current.Period;
                }
                else
                {
                    active.Remove(current.Period.ParticipantKey);
                }

                // A new segment opens only while two or more participants remain active.
                segmentStart = active.Count >= 2 ? current.Time : null;
            }

            return segments;
        }

        /// <summary>
        /// Создает стабильный idempotency-key для одного интервала и состава участников.
        /// </summary>
        public static string CreateEventKey(long documentId, DocumentWorkCollabSegment segment)
        {
            var names = string.Join("+", segment.Participants.Select(x => x.ParticipantKey));
            var raw = string.Format(CultureInfo.InvariantCulture, "collab:{0}:{1}:{2}:{3}", documentId, names, segment.Start.Ticks, segment.End.Ticks);
            // Example: document 7 with anon:a and user:5 gives
            // collab:7:anon:a+user:5:startTicks:endTicks. Above 240 characters it becomes collab:
            // plus 64 hex digits of SHA-256, which carry no ticks.
            if (raw.Length <= 240)
            {
                return raw;
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return "collab:" + Convert.ToHexString(hash);
        }

        /// <summary>
        /// Извлекает границы интервала из ключа, созданного <see cref="CreateEventKey"/>.
        /// </summary>
        public static bool TryGetEventRange(string eventKey, out DateTime start, out DateTime end)
        {
            start = default;
            end = default;
            if (string.IsNullOrEmpty(eventKey))
            {
                return false;
            }

            var endSeparator = eventKey.LastIndexOf(':');
            // The ticks sit between the last two colons, so colons inside participant keys are
            // harmless. A hashed key has only its prefix colon, so startSeparator is -1 and the
            // method returns false.
            var startSeparator = endSeparator > 0 ? eventKey.LastIndexOf(':', endSeparator - 1) : -1;
            if (startSeparator < 0
                || !long.TryParse(eventKey.Substring(startSeparator + 1, endSeparator - startSeparator - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var startTicks)
                || !long.TryParse(eventKey.Substring(endSeparator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var endTicks))
            {
                return false;
            }

            // Ticks keep no DateTimeKind, so both bounds come back marked UTC.
            start = new DateTime(startTicks, DateTimeKind.Utc);
            end = new DateTime(endTicks, DateTimeKind.Utc);
            return end > start;
        }

        private static int CompareEvents(WorkEvent left, WorkEvent right)
        {
            var result = left.Time.CompareTo(right.Time);
            if (result != 0)
            {
                return result;
            }

            if (left.IsStart == right.IsStart)
            {
                return 0;
            }

            // Ties of the same kind compare as 0. Their order cannot matter, because nothing is
            // emitted until time advances.
            return left.IsStart ? 1 : -1;
        }

        private readonly struct WorkEvent
        {
            public WorkEvent(DateTime time, bool isStart, DocumentWorkPeriod period)
            {
                Time = time;
                IsStart = isStart;
                Period = period;
            }

            public DateTime Time { get; }

            public bool IsStart { get; }

            public DocumentWorkPeriod Period { get; }
        }
    }
}
