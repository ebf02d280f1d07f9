/*
 * Takes the action argument named "request" and picks document, directory and file ids according
 * to its runtime type. It passes them to a MyDocumentsResolverHelper method. Plain document
 * requests go to ResolveDocuments, and version deletion goes to ResolveFileAndDocumentIds. Mass
 * operations, copies, creation and uploads go to ResolveDirectoryAndDocumentIds, with the target
 * directory in the directory list and source ids in the document list. A missing or null request,
 * or an unmatched type, returns NoOp.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for document request models.
/// </summary>
public sealed class MyDocumentsDocumentRequestPermissionResolver(
    IDirectoryService directoryService,
    IDocumentRepository documentRepository) : IResolvedPermissionResolver
{
    private readonly IDirectoryService _directoryService = directoryService;
    private readonly IDocumentRepository _documentRepository = documentRepository;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // The argument must be bound under the exact name "request"; with any other name this
        // resolver returns NoOp.
        if (!context.ActionArguments.TryGetValue("request", out var requestObj) || requestObj is null)
        {
            return ResolvedPermissionResult.NoOp();
        }

        // Missing ids become 0 and null id lists become empty. Take an array of two mass
        // operations with ToDirectoryId 8 and null, and Ids [1] and [2, 3]. It sends directories
        // [8, 0] and documents [1, 2, 3]. Null entries are skipped in both projections. Uploads
        // also pass DirectoryUid, and creations pass Uid, as the request uid.
        return requestObj switch
        {
            DocumentRequestModel document => MyDocumentsResolverHelper.ResolveDocuments(
                context,
                _documentRepository,
                _directoryService,
                document.Ids),
            MassOperationRequest mass => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [mass.ToDirectoryId ?? 0],
                mass.Ids),
            DocumentCopyRequestModel copy => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [copy.ToDirectoryId ?? 0],
                copy.Ids),
            MassOperationRequest[] massOperations => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                massOperations
                    .Where(x => x is not null)
                    .Select(x => x.ToDirectoryId ?? 0),
                massOperations
                    .Where(x => x is not null)
                    .SelectMany(x => x.Ids ?? [])),
            DocumentDeleteVersionModel delete => MyDocumentsResolverHelper.ResolveFileAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                delete.FileIds,
                [delete.DocumentId ?? 0]),
            CreateDocumentRequest create => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [create.DirectoryId ?? 0],
                requestUid: create.Uid),
            FileUploadRequest upload => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [upload.DirectoryId ?? 0],
                [upload.DocumentId ?? 0],
                upload.DirectoryUid),
            _ => ResolvedPermissionResult.NoOp()
        };
    }
}
