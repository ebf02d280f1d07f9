/*
 * Works out which directory, document and file ids a document action touches and sends them to
 * MyDocumentsResolverHelper for permission resolution. Resolve takes the action argument named
 * "request" and matches its runtime type against the cases in order. Most cases pass a
 * target-directory list and a document list to ResolveDirectoryAndDocumentIds. Plain document
 * requests go to ResolveDocuments instead, and version deletions go to ResolveFileAndDocumentIds.
 * Missing target ids become 0. Unmatched bodies, or ones whose guard fails, get
 * ResolvedPermissionResult.NoOp().
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System.Security.Claims;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Picks the directory, document and file ids to check from the request body type.
/// </summary>
public sealed class MyDocumentsDocumentRequestPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Both dependencies are forwarded to the helper on every resolved case.
    /// </summary>
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentRepository _documentRepository;

    public MyDocumentsDocumentRequestPermissionResolver(
        IDirectoryService directoryService,
        IDocumentRepository documentRepository)
    {
        _directoryService = directoryService;
        _documentRepository = documentRepository;
    }

    /// <summary>
    /// Case order matters: the first matching type wins, and a failed when-guard moves on to the
    /// later cases and then to the default.
    /// </summary>
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        object request;
        // A missing or null body resolves to NoOp, with nothing checked.
        if (!context.ActionArguments.TryGetValue("request", out request!) || request == null)
        {
            return ResolvedPermissionResult.NoOp();
        }

        object obj = request;

        switch (obj)
        {
            // Only document ids are given here. Note that this helper takes the repository before
            // the directory service, the reverse of the other calls.
            case DocumentRequestModel documentRequest:
                return MyDocumentsResolverHelper.ResolveDocuments(
                    context,
                    _documentRepository,
                    _directoryService,
                    documentRequest.Ids);

            // Ids here are documents and ToDirectoryId is the target folder, unlike the directory
            // resolver, which treats Ids as directories.
            case MassOperationRequest massOperationRequest:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { massOperationRequest.ToDirectoryId ?? 0 },
                    massOperationRequest.Ids);

            // Same shape as the single mass operation: one target directory, with Ids as
            // documents.
            case DocumentCopyRequestModel documentCopyRequest:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { documentCopyRequest.ToDirectoryId ?? 0 },
                    documentCopyRequest.Ids);

            // Each non-null entry adds its target to the directory list and its Ids to the
            // document list. For example, [{Ids [1, 2], ToDirectoryId 9}, null, {Ids null,
            // ToDirectoryId null}] gives directories [9, 0] and documents [1, 2].
            case MassOperationRequest[] massOperations:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    massOperations.Where(x => x != null).Select(x => x.ToDirectoryId ?? 0),
                    massOperations.Where(x => x != null).SelectMany(x => x.Ids ?? Array.Empty<long>()));

            // Checks the version files along with their document; a missing DocumentId becomes 0.
            case DocumentDeleteVersionModel deleteVersionModel:
                return MyDocumentsResolverHelper.ResolveFileAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    deleteVersionModel.FileIds,
                    new[] { deleteVersionModel.DocumentId ?? 0 });

            // Requests that carry a Uid skip this case and return NoOp. Otherwise only the target
            // directory is checked, with 0 when DirectoryId is null.
            case Services.CreateDocumentRequest createDocumentRequest when string.IsNullOrWhiteSpace(createDocumentRequest.Uid):
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { createDocumentRequest.DirectoryId ?? 0 },
                    Enumerable.Empty<long>());

            // Uploads addressed by DirectoryUid fall to the default and need no permission from
            // this resolver; a missing DocumentId becomes 0.
            case FileUploadRequest fileUploadRequest when string.IsNullOrWhiteSpace(fileUploadRequest.DirectoryUid):
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { fileUploadRequest.DirectoryId ?? 0 },
                    new[] { fileUploadRequest.DocumentId ?? 0 });

            // Covers every unrecognised body type, plus create and upload requests that are
            // addressed by Uid.
            default:
                return ResolvedPermissionResult.NoOp();
        }
    }
}
