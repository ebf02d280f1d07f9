using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Дополнительные аргументы для <see cref="HtmlPreviewService.GetLabelAsync"/>.
    /// </summary>
    public sealed class GenerateDocumentLabelRequest
    {
        /// <summary>
        /// Document.Id.
        /// </summary>
        public long Id { get; set; }
        
        /// <summary>
        /// EntityId.
        /// </summary>
        public long EntityId { get; set; }
        
        /// <summary>
        /// Document.Type
        /// </summary>
        public DocumentType Type { get; set; }
        
        /// <summary>
        /// Document.Name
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
