using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Ответ метода предпросмотра одного вложения почтового сообщения.
    /// </summary>
    public sealed class AttachmentPreviewResponse
    {
        /// <summary>
        /// Идентификатор обработанного файла вложения.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Содержимое в формате base64.
        /// </summary>
        public string Base64 { get; set; }

        /// <summary>
        /// Состояние обработки файла.
        /// </summary>
        public FilePreviewStatus Status { get; set; }
    }
}
