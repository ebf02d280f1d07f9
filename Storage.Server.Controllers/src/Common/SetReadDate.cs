namespace Storage.Server.Controllers.Common
{
    using System;

    /// <summary>
    /// Определяет момент, до которого уведомления считаются прочитанными.
    /// </summary>
    public class SetReadDate
    {
        /// <summary>
        /// Дата на которую нужно установить уведомления прочитанными.
        /// </summary>
        public DateTime Date { get; set; }
    }
}
