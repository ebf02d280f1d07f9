/*
 * Works out which directory and document ids a directory action touches, so their permissions can
 * be resolved. Resolve reads the action argument named "request" and matches its runtime type
 * against the cases in order. It builds two id sequences, one for directories and one for
 * documents, and hands them to MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds together
 * with the injected directory service and document repository. Before they are passed on, null id
 * lists become empty and null target ids become 0. Bodies of any other type, and guarded cases
 * that fail their Uid test, return ResolvedPermissionResult.NoOp().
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
/// Picks the directory and document ids to check from the request body type.
/// </summary>
public sealed class MyDocumentsDirectoryRequestPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Kept only to pass to the helper; this class makes no lookups of its own.
    /// </summary>
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentRepository _documentRepository;

    public MyDocumentsDirectoryRequestPermissionResolver(
        IDirectoryService directoryService,
        IDocumentRepository documentRepository)
    {
        _directoryService = directoryService;
        _documentRepository = documentRepository;
    }

    /// <summary>
    /// Returns the helper's result for a recognised body, or NoOp otherwise. Cases are tried top to
    /// bottom, and a case whose when-guard fails continues to the later cases.
    /// </summary>
    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        object request;
        // A missing or null body needs no check here.
        if (!context.ActionArguments.TryGetValue("request", out request!) || request == null)
        {
            return ResolvedPermissionResult.NoOp();
        }

        object obj = request;

        switch (obj)
        {
            // Every id in Ids plus the target is sent as a directory id. For example, Ids [5, 7]
            // with no ToDirectoryId gives [5, 7, 0], and no document ids.
            case MoveDirectoryRequest moveDirectoryRequest:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    (moveDirectoryRequest.Ids ?? new List<long>()).Append(moveDirectoryRequest.ToDirectoryId ?? 0),
                    Enumerable.Empty<long>());

            // Only requests with no Uid are checked here; requests with a Uid fall to the default
            // and need no permission from this resolver.
            case ArchiveDirectoryRequestModel archiveDirectoryRequest when string.IsNullOrWhiteSpace(archiveDirectoryRequest.Uid):
                // SubDirectoryIds, then Id, then DestId make up the directory list, and
                // DocumentIds is passed as the document list. For example, SubDirectoryIds null,
                // Id 4 and DestId 9 give directories [4, 9].
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    (archiveDirectoryRequest.SubDirectoryIds ?? new List<long>())
                        .Append(archiveDirectoryRequest.Id)
                        .Append(archiveDirectoryRequest.DestId),
                    archiveDirectoryRequest.DocumentIds);

            // Here Ids are treated as directories. A null Ids becomes an empty array, so only the
            // target, or 0 if it is missing, is checked.
            case MassOperationRequest massOperationRequest:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    (massOperationRequest.Ids ?? Array.Empty<long>()).Append(massOperationRequest.ToDirectoryId ?? 0),
                    Enumerable.Empty<long>());

            // Null entries in a batch are skipped; every entry's ids and target are checked
            // together.
            case MassOperationRequest[] massOperations:
                // Entries are flattened in order. For example, [{Ids [1, 2], ToDirectoryId 8},
                // null, {Ids null, ToDirectoryId null}] gives directories [1, 2, 8, 0].
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    massOperations
                        .Where(x => x != null)
                        .SelectMany(x => (x.Ids ?? Array.Empty<long>()).Append(x.ToDirectoryId ?? 0)),
                    Enumerable.Empty<long>());

            // Only the request's Id is checked, as a directory id; no document ids are passed.
            case UpdateDocumentDirectoryRequest updateDocumentDirectoryRequest:
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { updateDocumentDirectoryRequest.Id },
                    Enumerable.Empty<long>());

            // A missing parent becomes id 0, the same as in the other branches.
            case AddDocumentDirectoryRequest addDocumentDirectoryRequest when string.IsNullOrWhiteSpace(addDocumentDirectoryRequest.Uid):
                return MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                    context,
                    _directoryService,
                    _documentRepository,
                    new[] { addDocumentDirectoryRequest.ParentId ?? 0 },
                    Enumerable.Empty<long>());

            // Reached for unrecognised body types and for archive or add requests that carry a
            // Uid.
            default:
                return ResolvedPermissionResult.NoOp();
        }
    }
}
