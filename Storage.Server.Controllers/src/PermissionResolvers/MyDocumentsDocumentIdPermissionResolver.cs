/*
 * Checks documents named by the route "id" or a "documentId" argument. The ids GetIds returns for
 * ArgumentNames go to MyDocumentsResolverHelper.ResolveDocuments, together with the document
 * repository and directory service.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for document route identifiers.
/// </summary>
public sealed class MyDocumentsDocumentIdPermissionResolver(
    IDocumentRepository documentRepository,
    IDirectoryService directoryService) : IResolvedPermissionResolver
{
    /// <summary>
    /// Both names are passed together, so an action may carry its document id under either "id" or
    /// "documentId".
    /// </summary>
    private static readonly string[] ArgumentNames = ["id", "documentId"];
    private readonly IDocumentRepository _documentRepository = documentRepository;
    private readonly IDirectoryService _directoryService = directoryService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context) =>
        MyDocumentsResolverHelper.ResolveDocuments(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, ArgumentNames));
}
