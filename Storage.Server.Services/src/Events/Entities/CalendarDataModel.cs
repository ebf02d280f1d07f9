/*
 * A calendar view held as a list of days, each with its events.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Events.Entities
{
    public sealed class CalendarDataModel
    {
        public List<CalendarDateDataModel> Days { get; set; }
    }
}
