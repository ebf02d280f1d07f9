using System;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    ///     Json object for event store
    /// </summary>
    public sealed class DeleteCalendarUserActionJson : UserActionJsonBase
    {
        /// <summary>
        ///     Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Short Name
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        ///     Image id
        /// </summary>
        public long? ImageId { get; set; }

        /// <summary>
        ///     Color
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        ///     Backcolor
        /// </summary>
        public string BackColor { get; set; }

        /// <summary>
        ///     Customer id
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        ///     Owner id
        /// </summary>
        public long OwnerId { get; set; }

        /// <summary>
        ///     Calendar type
        /// </summary>
        public CalendarType Type { get; set; }

        /// <summary>
        ///     Calendar status
        /// </summary>
        public CalendarStatus Status { get; set; }

        /// <summary>
        ///     External (client) calendar unique id
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        ///     Timezone id
        /// </summary>
        public long? TimezoneId { get; set; }

        /// <summary>
        ///     View period
        /// </summary>
        public CalendarViewPeriod ViewPeriod { get; set; }

        /// <summary>
        ///     Last calendar event (event, not modify calendar, such as ex. update client uid)
        /// </summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Url
        /// </summary>
        public string Url { get; set; }
    }
}
