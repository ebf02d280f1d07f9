using Storage.Server.Services.Documents;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Методы работы с документами
    /// </summary>
    public sealed partial class DocumentService : IDocumentService
    {
    }
}
