/*
 * Builds the audit records for a document version change and picks the name action type. Each
 * event gives two entries: one for the document and an additional one for the folder that contains
 * it.
 */
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

internal static class DocumentVersionAuditActions
{
    public static List<UserActionData> Create(UserActionType type, DocumentInfo document, long fileId, User user, string oldName = null, string newName = null)
    {
        var first = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Document,
            EntityId = document.Id,
            Type = type,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DocumentUserActionJson
            {
                Context = user.ApiContext,
                Document = document,
                FileId = fileId,
                Name = oldName,
                NewName = newName,
            }
        };

        // The folder entry starts as a clone of the document entry and is then pointed at the
        // document's DirectoryId and flagged as additional.
        var second = first.Clone();
        second.EntityType = EntityTypes.Folder;
        second.EntityId = document.DirectoryId;
        second.IsAdditional = true;
        return [first, second];
    }

    /// <summary>
    /// A null newName means remove, whatever oldName is. Otherwise a null oldName means set, and
    /// two non-null names mean change.
    /// </summary>
    public static UserActionType GetNameActionType(string oldName, string newName)
    {
        if (newName is null)
        {
            return UserActionType.RemoveDocumentVersionName;
        }

        return oldName is null
            ? UserActionType.SetDocumentVersionName
            : UserActionType.ChangeDocumentVersionName;
    }
}
