using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService
{
    /// <summary>
    /// One entry of the editor history (GetEditorHistory): built by HistoryItemClosure of DocumentService.NestedClasses.cs.
    /// </summary>
    private EditorDocumentHistoryItem MapEditorHistoryItem(long id, DocumentVersion version, Dictionary<long, User> users)
    {
        return new HistoryItemClosure { users = users, id = id, service = this }.CreateHistoryItem(version);
    }
}
