using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Данные сохранения версии документа из callback Document Server.
    /// </summary>
    public sealed class DocumentVersionMonitoringRequest
    {
        /// <summary>
        /// Ключ, полученный в callback Document Server.
        /// </summary>
        public string CallbackKey { get; set; }

        /// <summary>
        /// Идентификатор найденного документа.
        /// </summary>
        public long DocumentId { get; set; }

        /// <summary>
        /// Фактический идентификатор новой версии документа после сохранения.
        /// </summary>
        public long VersionId { get; set; }

        /// <summary>
        /// Признак завершения последней collaboration-сессии.
        /// </summary>
        public bool SessionClosed { get; set; }

        /// <summary>
        /// Ключи участников сессии.
        /// </summary>
        public IReadOnlyCollection<string> ParticipantKeys { get; set; }

        /// <summary>
        /// Уникальные авторы версии.
        /// </summary>
        public IReadOnlyCollection<DocumentMonitoringAuthor> Authors { get; set; }

        /// <summary>
        /// Имя документа.
        /// </summary>
        public string DocumentName { get; set; }

        /// <summary>
        /// Ссылка перехода, если редактирование идет по внешней ссылке.
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Данные callback.
        /// </summary>
        public object Callback { get; set; }

        /// <summary>
        /// Контекст запроса API.
        /// </summary>
        public ApiContext Context { get; set; }
    }
}
