using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Отрезок времени, в котором сразу несколько участников фактически редактировали документ.
    /// </summary>
    public sealed class DocumentWorkCollabSegment
    {
        /// <summary>
        /// Начало пересечения сессий.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// Конец пересечения сессий.
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// Участники, одновременно редактировавшие документ.
        /// </summary>
        public IReadOnlyList<DocumentWorkPeriod> Participants { get; set; }
    }
}
