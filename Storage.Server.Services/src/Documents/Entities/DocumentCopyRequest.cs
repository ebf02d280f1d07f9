using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Запрос на копирование.
    /// </summary>
    public sealed class DocumentCopyRequest
    {
        /// <summary>
        /// Идентификаторы документов.
        /// </summary>
        public List<long> Ids { get; set; }

        /// <summary>
        /// Идентификатор версии документов (если требуется скопировать конкретную версию).
        /// </summary>
        public long? FileId { get; set; }

        /// <summary>
        /// Пользователь.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Контекст вызова.
        /// </summary>
        public ApiContext ApiContext { get; set; }

        /// <summary>
        /// Устройство.
        /// </summary>
        public Device Device { get; set; }

        /// <summary>
        /// Имя документа.
        /// <para>Если ВЕРСИЯ имеет имя - его нужно задать этим значением.</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Id каталога, в который производим копирование.
        /// </summary>
        public long? DirectoryId { get; set; }
    }
}
