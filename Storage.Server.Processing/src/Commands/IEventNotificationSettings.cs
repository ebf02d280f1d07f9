using System.Collections.Generic;

namespace Storage.Server.Processing.Commands
{
    /// <summary>
    /// Настройки уведомлений по событиям.
    /// </summary>
    public interface IEventNotificationSettings
    {
        /// <summary>
        /// List of per-event notification settings; settable, so it can be replaced as a whole.
        /// </summary>
        List<EventNotificationItem> Items { get; set; }
    }
}
