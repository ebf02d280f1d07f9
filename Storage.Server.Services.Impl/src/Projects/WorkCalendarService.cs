/*
 * Keeps each customer's calendar of days that differ from a normal working day, one year at a
 * time. Get reads the rows from January 1 to December 31 and marks the calendar editable for
 * customer administrators. Save is limited to administrators; it validates each submitted day,
 * keeps one entry per date, hands the whole sorted set to the repository's ReplaceYear, and then
 * calls Get so the response shows what was stored. Both public operations first check that the
 * year lies in 2000..2100.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed class WorkCalendarService : IWorkCalendarService
    {
        /// <summary>Maximum length of a comment on a day.</summary>
        public const int MaxCommentLength = 256;

        private readonly IWorkCalendarRepository _repository;

        public WorkCalendarService(IWorkCalendarRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Возвращает календарь года: заполнены только дни с отличием от обычного рабочего дня
        /// </summary>
        public WorkCalendar Get(int year, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            ValidateYear(year);

            var entities = _repository.Get(user.CustomerId, new DateTime(year, 1, 1), new DateTime(year, 12, 31));
            return new WorkCalendar
            {
                Year = year,
                CanEdit = IsAdmin(user),
                Days = entities.Select(ToModel).ToList()
            };
        }

        /// <summary>
        /// Replaces the special days of the year
        /// </summary>
        public WorkCalendar Save(int year, SaveWorkCalendarRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            ValidateYear(year);
            if (request == null)
                throw BadRequest("Empty request");
            if (!IsAdmin(user))
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006,
                    "Only organization administrator can change the work calendar");

            var days = new Dictionary<DateTime, WorkCalendarDayEntity>();
            // A null Days list is treated as empty, so ReplaceYear then receives an empty list.
            // Null entries in the list are skipped silently.
            foreach (var day in request.Days ?? [])
            {
                if (day == null)
                    continue;
                // Every day must fall inside the year being saved, because the whole year is
                // replaced as a unit.
                if (day.Date.Year != year)
                    throw BadRequest($"Date {day.Date:yyyy-MM-dd} is not in {year}");
                if (!Enum.IsDefined(day.DayType))
                    throw BadRequest($"Unknown day type {day.DayType}");
                if (day.Hours is < 0 or > 24)
                    throw BadRequest("Hours must be in 0..24");
                if (day.Comment?.Length > MaxCommentLength)
                    throw BadRequest("Comment is too long");

                // Keyed by date without time, so a later entry for the same day overwrites an
                // earlier one, even when their times differ.
                days[day.Date.Date] = new WorkCalendarDayEntity
                {
                    CustomerId = user.CustomerId,
                    Date = day.Date.Date,
                    DayType = (int)day.DayType,
                    Hours = day.DayType == WorkCalendarDayType.Holiday ? null : day.Hours,
                    Comment = string.IsNullOrWhiteSpace(day.Comment) ? null : day.Comment.Trim()
                };
            }

            // Days go to the repository sorted by date. The following Get re-reads storage instead
            // of echoing the request.
            _repository.ReplaceYear(user.CustomerId, year, [.. days.Values.OrderBy(x => x.Date)]);

            return Get(year, user);
        }

        /// <summary>
        /// Maps the entity into a DTO
        /// </summary>
        public static WorkCalendarDay ToModel(WorkCalendarDayEntity entity) => new()
        {
            Date = entity.Date.Date,
            DayType = (WorkCalendarDayType)entity.DayType,
            Hours = entity.Hours,
            Comment = entity.Comment
        };

        private static void ValidateYear(int year)
        {
            // The bounds are inclusive, so 2000 and 2100 are both accepted.
            if (year is < 2000 or > 2100)
                throw BadRequest("Year must be in 2000..2100");
        }

        private static bool IsAdmin(User user) => user.IsAdmin(user.CustomerId);

        private static ApiException BadRequest(string message) => new(ApiStatusCode.BadRequest,
            51027, message);
    }
}
