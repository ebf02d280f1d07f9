/*
 * Takes the action argument named "request" and picks directory and document ids according to its
 * runtime type. It then calls MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds with them.
 * Moves and mass operations add their ids plus the target directory. Archive requests add their
 * subdirectories, own id, destination, document ids and Uid. Additions send only the parent id and
 * Uid. A missing or null request, or any other type, returns NoOp.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for directory and document request models.
/// </summary>
public sealed class MyDocumentsDirectoryRequestPermissionResolver(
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

        // Null collections become empty and missing targets become 0 instead of throwing. For
        // example, a move with Ids [4, 9] and no ToDirectoryId sends [4, 9, 0] as directory ids.
        // Arrays of mass operations drop null entries before flattening.
        return requestObj switch
        {
            MoveDirectoryRequest move => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                (move.Ids ?? []).Append(move.ToDirectoryId ?? 0)),
            ArchiveDirectoryRequestModel archive => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                (archive.SubDirectoryIds ?? []).Append(archive.Id).Append(archive.DestId),
                archive.DocumentIds,
                archive.Uid),
            MassOperationRequest mass => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                (mass.Ids ?? []).Append(mass.ToDirectoryId ?? 0)),
            MassOperationRequest[] massOperations => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                massOperations
                    .Where(x => x is not null)
                    .SelectMany(x => (x.Ids ?? []).Append(x.ToDirectoryId ?? 0))),
            UpdateDocumentDirectoryRequest update => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [update.Id]),
            AddDocumentDirectoryRequest add => MyDocumentsResolverHelper.ResolveDirectoryAndDocumentIds(
                context,
                _directoryService,
                _documentRepository,
                [add.ParentId ?? 0],
                requestUid: add.Uid),
            _ => ResolvedPermissionResult.NoOp()
        };
    }
}
