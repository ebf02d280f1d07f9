/*
 * Declares the document-level contract over DocumentInfo records and their files. It covers saving
 * uploads and new versions, rights checks by User, uid or LinkItem, and copy, move, delete,
 * restore and archive of documents and directories. It also covers sharing, labels, previews,
 * version history and DLP scan checks. Ids arrive as single longs, arrays or lists depending on
 * the member. Several operations come in overload groups that differ by whether they take ids,
 * loaded entities or a request object.
 */
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.FileGroups.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Common;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Documents;

public interface IDocumentService
{
    /// <summary>
    /// The mass form returns a collection of FileDlpScanCheckResult built from a
    /// DlpScanMassRequest. The per-file overload returns a single result from nullable document,
    /// directory and customer ids plus an optional Modules value.
    /// </summary>
    ICollection<FileDlpScanCheckResult> CheckFileNeedScan(DlpScanMassRequest request);
    DocumentInfo CheckRightsToDirectory(long documentId, User user, AccessType accessType);
    long? GetIdByName(long directoryId, string name, User user, bool ignoreCase = false);
    List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids);

    string GetConvertedUri(ConvertFile body);
    bool DeleteDirectory(DocumentDirectory directory, User user, bool isFullDelete);
    bool IsExistsInDirectory(long directoryId, string name, User user);

    AccessType? GetMaxRightsDocuments(User user, long id, EntityTypes entityTypes);

    /// <summary>
    /// roleIds and userIds are passed as arrays alongside the directory, user and device, and
    /// module defaults to null.
    /// </summary>
    DocumentInfo SaveDocument(FileEntity fileInfo, long directoryId, User user, Device device,
        long[] roleIds, long[] userIds, Modules? module = null);

    void Upload(UploadDocumentRequest request);

    /// <summary>
    /// The three overloads check an AccessType on a document: by a string uid with a loaded
    /// DocumentInfo, by a LinkItem with a loaded DocumentInfo, or by a LinkItem with a document id.
    /// </summary>
    bool HasRightDocument(string uid, DocumentInfo doc, AccessType type);
    bool HasRightDocument(LinkItem contextLink, DocumentInfo doc, AccessType type);
    bool HasRightDocument(LinkItem contextLink, long docId, AccessType type);
    long Convert(DocumentInfo doc, string type, User user);
    /// <summary>
    /// When omitted, checks is FileUploadChecks.None and context is null, and directoryId is
    /// nullable.
    /// </summary>
    FileEntity SaveFile(FileResult fileResult, FileAccessModifier modifier,
                        User user, Device device,
                        long? directoryId,
                        FileUploadChecks checks = FileUploadChecks.None,
                        ApiContext context = null);
    /// <summary>
    /// SaveExists takes an existing DocumentInfo with no expected file id. SaveExistsIfCurrent adds
    /// expectedCurrentFileId and two bool flags that default to false.
    /// </summary>
    void SaveExists(FileResult fileResult, User user, Device device, DocumentInfo doc,
        FileUploadChecks fileUploadChecks = FileUploadChecks.None,
        ApiContext context = null);
    List<DocumentInfo> GetDocuments(List<long> ids);
    void CopyDocuments(DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules);
    DocumentDirectory GetOrAdd(long parentId, DocumentDirectory directory, CopyRules rule);
    bool CheckConflictDocument(long[] ids, User user, long? toDirectoryId);

    /// <summary>
    /// The array overload returns a long, and the nullable single-id overload returns nothing.
    /// </summary>
    long ClearDirectory(long[] directoryIds, User user);

    void ClearDirectory(long? id, User user);

    string GetCopyName(string name, long directoryId);

    long MoveDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule);

    bool CheckDirectoryConflict(List<long> ids, long toDirectoryId, User user);

    List<long> HasRightsToDocuments(User user, AccessType type, List<long> ids);

    ICollection<DocumentInfo> HasRightsToDocuments(User user, AccessType type,
        ICollection<DocumentInfo> documents);

    HashSet<long> GetGlobalTrashDocumentIdsUnavailableToUser(User user,
        IEnumerable<DocumentInfo> documents);

    ICollection<DocumentVersion> GetVersions(long id);
    ICollection<DocumentVersion> GetMainVersions(long id, long? fileId, int? offset, int? count);
    EditorDocumentHistory GetEditorHistory(long id, User user, int offset, int count);
    EditorDocumentHistoryVersion GetEditorHistoryVersion(long id, long versionId, User user);
    /// <summary>
    /// Like SaveExistsIfCurrent, this takes an expectedCurrentFileId in addition to the target
    /// version id.
    /// </summary>
    DocumentDataModel RestoreVersion(long id, long versionId, long expectedCurrentFileId, User user);

    void SaveExistsIfCurrent(FileResult fileResult, User user, Device device, DocumentInfo doc,
        long expectedCurrentFileId, bool applyFileGroupValidation = false,
        bool useOnlyTargetDirectoryQuota = false, ApiContext context = null);

    DocumentDataModel ChangeType(long id, DocumentType type, User user);
    DocumentDataModel ChangeVersion(long id, long fileId, User user);
    List<DocumentDirectoryDataModel> GetSubDirectory(DocumentDirectoryRequest request);
    DocumentDataModel RenameDocument(long id, string name, User user);

    List<DocumentDataModel> GetDocuments(DocumentRequest request);
    List<DocumentDataModel> SearchDocuments(DocumentRequest request);
    PagingResult<DocumentDataModel> SearchDocumentsPage(DocumentRequest request);

    /// <summary>
    /// DeleteDirectory has three forms: ids as an array returning long, a single id returning bool,
    /// and a loaded DocumentDirectory returning bool. Only the entity form requires isFullDelete;
    /// the other two default it to false.
    /// </summary>
    long DeleteDirectory(long[] directoryIds, User user, bool isFullDelete = false);

    bool DeleteDirectory(long directoryId, User user, bool isFullDelete = false);
    long RestoreDirectory(long[] ids, User user, long? toDirectoryId, CopyRules rules);
    /// <summary>
    /// When omitted, remove is false.
    /// </summary>
    bool DeleteDocument(long[] ids, User user, bool remove = false);
    bool DeleteVersionDocument(long? documentId, User user, long[] fileIds);
    /// <summary>
    /// When omitted, userActionType is UserActionType.MoveDocument.
    /// </summary>
    bool MoveDocument(long[] ids, User user, long? toDirectoryId,
        UserActionType userActionType = UserActionType.MoveDocument);

    bool MoveDocumentExceptionThrow(long[] ids, User user, long? toDirectoryId);

    long UnarchiveDocument(long id, User user, long destDirId);
    bool RestoreDocument(long[] ids, User user, long? toDirectoryId);

    void AddRoles(List<long> ids, List<long> roleIds, AccessType type, User user);
    /// <summary>
    /// ShareEntityQueue, ShareEntityWithDlp and ShareEntity all take a ShareEntityRequest, and of
    /// these only ShareEntityWithDlp returns a value, a DocumentShareDlpResult.
    /// </summary>
    void ShareEntityQueue(ShareEntityRequest request);
    DocumentShareDlpResult ShareEntityWithDlp(ShareEntityRequest request);
    FileDlpScanCheckResult CheckFileNeedScan(
        long? documentId, long fileId, long? directoryId, long? customerId,
        DlpScanActions action, Modules? module = null);
    BatchDlpScanResult CheckBatchNeedScan(Contracts.Dlp.BatchDlpScanRequest request, User user);
    Contracts.Dlp.FileDownloadCheckResult GetFileDownloadScanStatus(Contracts.Dlp.FileDlpScanRequest request,
        User user);
    void ShareEntity(ShareEntityRequest request);

    void UnShareEntity(ShareEntityRequest request);

    AccessRightResponse GetDirectoryShares(User user);

    AccessRightResponse GetShares(User user);
    bool CheckUploadRights(long directoryId, User user, LinkItem link);
    List<DocumentInfo> Save(SaveDocumentInfoRequest request);
    List<UserTask> SaveAction(DocumentServerActionRequest request);
    bool DeleteAllDirectories(User user, User deleteUser);

    long GetSizeByDocumentId(long documentId, User user);


    List<DocumentInfo> SaveDocumentLabel(GenerateDocumentLabelRequest request);

    List<DocumentInfo> SaveWebLabel(GenerateWebLabelRequest request);

    List<DocumentInfo> SaveLabel(DocumentInfo doc, User user);

    ExternalLinkDocuments GetWebLabel(long id);

    /// <summary>
    /// userId is nullable, and entityType defaults to EntityTypes.File.
    /// </summary>
    void PublishFilePreviewCreateMessage(List<long> items, long? userId, EntityTypes entityType = EntityTypes.File);
    Task<byte[]> GetFilePreview(long fileId, User user);
    FilePreviewStatus GetPreviewStatus(DocumentInfo item, long? userId);

    DirectoryShortParent GetDocumentPath(long docId, User user);

    long RecognitionDocument(long id, long toDirectoryId, string type, User user);
}
