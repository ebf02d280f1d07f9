using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Результат удаления ссылки.
    /// </summary>
    public sealed class DeleteLinkResult
    {
        /// <summary>
        /// Признак успешного удаления.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Обновленные счетчики групп.
        /// </summary>
        public Dictionary<long, int> UpdatedGroupCounts { get; set; } = new Dictionary<long, int>();
    }
}
