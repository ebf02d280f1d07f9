using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.UserActions.Entities
{
    /// <summary>
    /// JSON для действий с атрибутами открытия папки по идентификатору ссылки
    /// </summary>
    public sealed class DirectoryOpenUidUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Объект запроса на выборку папки
        /// </summary>
        public DocumentDirectoryRequest Request { get; set; }
        /// <summary>
        /// Ссылка по которой открыли документы
        /// </summary>
        public LinkItem Link { get; set; }
    }
}
