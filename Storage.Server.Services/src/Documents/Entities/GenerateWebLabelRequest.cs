using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Дополнительные аргументы для <see cref="HtmlPreviewService.GetLabelAsync"/>.
    /// </summary>
    public sealed class GenerateWebLabelRequest
    {
        /// <summary>
        /// Document.Id.
        /// </summary>
        public long Id { get; set; }
        
        /// <summary>
        /// Url веб-документа.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Название веб-документа.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// DirectoryId.
        /// </summary>
        public long DirectoryId { get; set; }

        /// <summary>
        /// User.
        /// </summary>
        public User User { get; set; }
    }
}
