/*
 * Checks files named by the "fileId" action argument. The ids GetIds returns for ArgumentNames go
 * to MyDocumentsResolverHelper.ResolveFiles, together with the document repository and directory
 * service.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for file action arguments other than the route id.
/// </summary>
public sealed class MyDocumentsFileArgumentPermissionResolver(
    IDocumentRepository documentRepository,
    IDirectoryService directoryService) : IResolvedPermissionResolver
{
    /// <summary>
    /// Only "fileId" is listed. The route "id" is handled by the separate route-id file resolver,
    /// not here.
    /// </summary>
    private static readonly string[] ArgumentNames = ["fileId"];
    private readonly IDocumentRepository _documentRepository = documentRepository;
    private readonly IDirectoryService _directoryService = directoryService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context) =>
        MyDocumentsResolverHelper.ResolveFiles(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, ArgumentNames));
}
