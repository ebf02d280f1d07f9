/*
 * One calendar day: its date and the events listed under it.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Events.Entities
{
    public sealed class CalendarDateDataModel
    {
        public DateTime Date { get; set; }
        public IEnumerable<EventDataModel> Items { get; set; }
    }
}
