using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Ответ с записями "плохих исходящих" писем (псевдопапка ошибки).
    /// </summary>
    public sealed class GetErrorsFolderResponse
    {
        /// <summary>
        /// Id папки ошибок
        /// </summary>
        public long FolderId { get; set; }

        /// <summary>
        /// Всего записей
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Список записей папки ошибок
        /// </summary>
        public List<ErrorsFolderItemDto> Items { get; set; }
    }

    /// <summary>
    /// Ответ с id, необходимыми для открытия формы редактирования исходящего письма в ошибочной папке.
    /// </summary>
    public sealed class ErrorsFolderEditResponse
    {
        /// <summary>
        /// Идентификатор записи элемента очереди отправки.
        /// </summary>
        public long SendItemId { get; set; }

        /// <summary>
        /// Идентификатор почтового сообщения, связанного с записью.
        /// </summary>
        public long EmailMessageId { get; set; }
    }
}
