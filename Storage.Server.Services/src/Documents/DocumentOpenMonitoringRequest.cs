using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Входные данные открытия сессии мониторинга документа.
    /// </summary>
    public sealed class DocumentOpenMonitoringRequest
    {
        /// <summary>
        /// Пользователь, от имени которого выполняется открытие.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Проверенный документ, по которому создается сессия.
        /// </summary>
        public DocumentInfo Document { get; set; }

        /// <summary>
        /// Ссылка перехода, если документ открывается по внешней ссылке.
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Признак внешнего перехода.
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Ключ сессии для Document Server.
        /// </summary>
        public string CallbackKey { get; set; }

        /// <summary>
        /// Участник collaboration-сессии из <c>info.editorUserId</c>.
        /// </summary>
        public string EditorUserId { get; set; }

        /// <summary>
        /// Контекст запроса API.
        /// </summary>
        public ApiContext Context { get; set; }

        /// <summary>
        /// Запрос /open.
        /// </summary>
        public object Request { get; set; }

        /// <summary>
        /// Ответ /open.
        /// </summary>
        public object Response { get; set; }
    }
}
