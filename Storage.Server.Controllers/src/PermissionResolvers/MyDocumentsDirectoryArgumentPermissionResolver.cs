/*
 * Hands directory-id checks to MyDocumentsResolverHelper.ResolveDirectories, passing the directory
 * service and a list of argument names that leaves out the route "id".
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Filters;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.PermissionResolvers;

/// <summary>
/// Permission resolver for directory action arguments other than the route id.
/// </summary>
public sealed class MyDocumentsDirectoryArgumentPermissionResolver(IDirectoryService directoryService) : IResolvedPermissionResolver
{
    /// <summary>
    /// This list is the route-id resolver's list without "id". Only these names are handed to the
    /// helper.
    /// </summary>
    private static readonly string[] ArgumentNames = ["directoryId", "dirId", "toDirectoryId", "destId", "destDirId"];
    private readonly IDirectoryService _directoryService = directoryService;

    /// <inheritdoc />
    public ResolvedPermissionResult Resolve(ActionExecutingContext context) =>
        MyDocumentsResolverHelper.ResolveDirectories(context, _directoryService, ArgumentNames);
}
