using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос списка доступных канонических имен.
    /// </summary>
    public sealed class CanonicalNames
    {
        /// <summary>
        /// Список email-адресов алиасов, для которых искать каноническое имя.
        /// </summary>
        public List<string> Names { get; set; }
    }
}
