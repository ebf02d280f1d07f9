using System;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Период фактического редактирования одного участника.
    /// </summary>
    public sealed class DocumentWorkPeriod
    {
        /// <summary>
        /// Стабильный ключ участника.
        /// </summary>
        public string ParticipantKey { get; set; }

        /// <summary>
        /// Отображаемое имя участника.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Фактическое время открытия для редактирования.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// Момент окончания редактирования.
        /// </summary>
        public DateTime End { get; set; }
    }
}
