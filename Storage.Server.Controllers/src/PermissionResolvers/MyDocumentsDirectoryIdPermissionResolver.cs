/*
 * Hands directory-id checks to MyDocumentsResolverHelper.ResolveDirectories, passing a list of
 * argument names that starts with the route "id".
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for directory route identifiers.
/// </summary>
public sealed class MyDocumentsDirectoryIdPermissionResolver(IDirectoryService directoryService) : IResolvedPermissionResolver
{
    /// <summary>
    /// The list holds "id" plus every name used by the argument-only directory resolver. One action
    /// can therefore name directories both by route id and by target names such as toDirectoryId.
    /// </summary>
    private static readonly string[] ArgumentNames = ["id", "directoryId", "dirId", "toDirectoryId", "destId", "destDirId"];
    private readonly IDirectoryService _directoryService = directoryService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context) =>
        MyDocumentsResolverHelper.ResolveDirectories(context, _directoryService, ArgumentNames);
}
