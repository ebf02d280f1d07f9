/*
 * Declares the document and directory service: saving, uploading, copying, moving, deleting,
 * restoring and renaming, version history, access-right checks, sharing, Dlp scan checks and
 * previews. Many operations have overloads that differ in taking one id, an id array or a loaded
 * entity, and these can differ in return type as well, as with DeleteDirectory returning bool for
 * one id and long for an array. GetFilePreview is the only member that returns a Task; all others
 * are synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Common;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Documents;

public interface IDocumentService
{
    DocumentInfo CheckRightsToDirectory(long documentId, User user, AccessType accessType);
    long? GetIdByName(long directoryId, string name, User user);
    List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids);
    string GetConvertedUri(ConvertFile body);
    /// <summary>
    /// Of the three DeleteDirectory overloads, only this entity form has no default for
    /// isFullDelete; the array form returns long and the single-id form returns bool.
    /// </summary>
    bool DeleteDirectory(DocumentDirectory directory, User user, bool isFullDelete);
    bool IsExistsInDirectory(long directoryId, string name, User user);
    AccessType? GetMaxRightsDocuments(User user, long id, EntityTypes entityTypes);
    /// <summary>
    /// module is nullable and optional, so omitting it passes null; roleIds and userIds are
    /// required arrays.
    /// </summary>
    DocumentInfo SaveDocument(FileEntity fileInfo, long directoryId, User user, Device device,
        long[] roleIds, long[] userIds, Modules? module = null);
    void Upload(UploadDocumentRequest request);
    /// <summary>
    /// The uid overload takes a loaded DocumentInfo, while the LinkItem overloads accept either a
    /// DocumentInfo or just a document id.
    /// </summary>
    bool HasRightDocument(string uid, DocumentInfo doc, AccessType type);
    bool HasRightDocument(LinkItem contextLink, DocumentInfo doc, AccessType type);
    bool HasRightDocument(LinkItem contextLink, long docId, AccessType type);
    long Convert(DocumentInfo doc, string type, User user);
    /// <summary>
    /// directoryId is nullable here but required in SaveDocument; applyFileGroupValidation defaults
    /// to false here and in both SaveExists variants.
    /// </summary>
    FileEntity SaveFile(
        FileResult fileResult,
        FileAccessModifier modifier,
        User user,
        Device device,
        long? directoryId,
        bool applyFileGroupValidation = false
    );
    void SaveExists(FileResult fileResult, User user, Device device, DocumentInfo doc, bool applyFileGroupValidation = false);
    /// <summary>
    /// Returns DocumentInfo, whereas the GetDocuments(DocumentRequest) overload returns
    /// DocumentDataModel items.
    /// </summary>
    List<DocumentInfo> GetDocuments(List<long> ids);
    void CopyDocuments(DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules);
    DocumentDirectory GetOrAdd(long parentId, DocumentDirectory directory, CopyRules rule);
    bool CheckConflictDocument(long[] ids, User user, long? toDirectoryId);
    /// <summary>
    /// The array form returns a long; the nullable single-id form below returns nothing.
    /// </summary>
    long ClearDirectory(long[] directoryIds, User user);
    void ClearDirectory(long? id, User user);
    string GetCopyName(string name, long directoryId);
    long MoveDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule);
    bool CheckDirectoryConflict(List<long> ids, long toDirectoryId, User user);
    List<long> HasRightsToDocuments(User user, AccessType type, List<long> ids);
    List<DocumentVersion> GetVersions(long id);
    EditorDocumentHistory GetEditorHistory(long id, User user, int offset, int count);
    EditorDocumentHistoryVersion GetEditorHistoryVersion(long id, long versionId, User user);
    DocumentDataModel RestoreVersion(long id, long versionId, long expectedCurrentFileId, User user);
    /// <summary>
    /// Differs from SaveExists only by the extra expectedCurrentFileId, a parameter RestoreVersion
    /// also takes.
    /// </summary>
    void SaveExistsIfCurrent(FileResult fileResult, User user, Device device, DocumentInfo doc, long expectedCurrentFileId, bool applyFileGroupValidation = false);
    DocumentDataModel ChangeType(long id, DocumentType type, User user);
    DocumentDataModel ChangeVersion(long id, long fileId, User user);
    List<DocumentDirectoryDataModel> GetSubDirectory(DocumentDirectoryRequest request);
    DocumentDataModel RenameDocument(long id, string name, User user);
    List<DocumentDataModel> GetDocuments(DocumentRequest request);
    List<DocumentDataModel> SearchDocuments(DocumentRequest request);
    /// <summary>
    /// Same request as SearchDocuments, but results come wrapped in PagingResult rather than a
    /// list.
    /// </summary>
    PagingResult<DocumentDataModel> SearchDocumentsPage(DocumentRequest request);
    long DeleteDirectory(long[] directoryIds, User user, bool isFullDelete = false);
    bool DeleteDirectory(long directoryId, User user, bool isFullDelete = false);
    long RestoreDirectory(long[] ids, User user, long? toDirectoryId, CopyRules rules);
    bool DeleteDocument(long[] ids, User user, bool remove = false);
    bool DeleteVersionDocument(long? documentId, User user, long[] fileIds);
    /// <summary>
    /// userActionType defaults to UserActionType.Auto.
    /// </summary>
    bool MoveDocument(long[] ids, User user, long? toDirectoryId, UserActionType userActionType = UserActionType.Auto);
    long UnarchiveDocument(long id, User user, long destDirId);
    bool RestoreDocument(long[] ids, User user, long? toDirectoryId);
    void AddRoles(List<long> ids, List<long> roleIds, AccessType type, User user);
    /// <summary>
    /// ShareEntityQueue, ShareEntityWithDlp and ShareEntity all take a ShareEntityRequest; only
    /// ShareEntityWithDlp returns a result.
    /// </summary>
    void ShareEntityQueue(ShareEntityRequest request);
    DocumentShareDlpResult ShareEntityWithDlp(ShareEntityRequest request);
    /// <summary>
    /// Only fileId and action are required; documentId, directoryId and customerId are nullable and
    /// module defaults to null.
    /// </summary>
    FileDlpScanCheckResult CheckFileNeedScan(long? documentId, long fileId, long? directoryId, long? customerId, DlpScanActions action, Modules? module = null);
    BatchDlpScanResult CheckBatchNeedScan(BatchDlpScanRequest request, User user, Modules? module = null);
    FileDownloadCheckResult GetFileDownloadScanStatus(FileDlpScanRequest request, User user);
    void ShareEntity(ShareEntityRequest request);
    void UnShareEntity(ShareEntityRequest request);
    AccessRightResponse GetDirectoryShares(User user);
    AccessRightResponse GetShares(User user);
    bool CheckUploadRights(long directoryId, User user, LinkItem link);
    List<DocumentInfo> Save(SaveDocumentInfoRequest request);
    List<UserTask> SaveAction(DocumentServerActionRequest request);
    bool DeleteAllDirectories(User user, User deleteUser);
    long GetSizeByDocumentId(long documentId, User user);
    List<DocumentInfo> SaveDocumentLabel(long documentId, User currentUser);
    /// <summary>
    /// userId is nullable and entityType defaults to EntityTypes.File.
    /// </summary>
    void PublishFilePreviewCreateMessage(List<long> items, long? userId, EntityTypes entityType = EntityTypes.File);
    Task<byte[]> GetFilePreview(long fileId, User user);
    FilePreviewStatus GetPreviewStatus(DocumentInfo item, long? userId);
}
