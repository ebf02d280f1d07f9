/*
 * Checks files named by the route "id". Resolve forwards ArgumentNames to the private
 * ResolveFiles. That method obtains ids from MyDocumentsResolverHelper.GetIds and passes them,
 * with both services, to MyDocumentsResolverHelper.ResolveFiles. The path is the same as the
 * fileId argument resolver's; only the name list differs, so an action needing both checks must go
 * through both resolvers.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for file route identifiers.
/// </summary>
public sealed class MyDocumentsFileIdPermissionResolver(
    IDocumentRepository documentRepository,
    IDirectoryService directoryService) : IResolvedPermissionResolver
{
    /// <summary>
    /// Only "id" is listed, so a fileId argument on the same action is not considered by this
    /// resolver.
    /// </summary>
    private static readonly string[] ArgumentNames = ["id"];
    private readonly IDocumentRepository _documentRepository = documentRepository;
    private readonly IDirectoryService _directoryService = directoryService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context) =>
        ResolveFiles(context, ArgumentNames);

    /// <summary>
    /// Резолвит файлы по указанным именам аргументов.
    /// </summary>
    /// <param name="context">Контекст действия.</param>
    /// <param name="argumentNames">Имена аргументов.</param>
    /// <returns>Результат резолва прав.</returns>
    private ResolvedPermissionResult ResolveFiles(ActionExecutingContext context, IEnumerable<string> argumentNames) =>
        MyDocumentsResolverHelper.ResolveFiles(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, argumentNames));
}
