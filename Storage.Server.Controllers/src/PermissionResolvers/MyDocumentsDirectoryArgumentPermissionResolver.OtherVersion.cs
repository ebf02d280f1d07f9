/*
 * Resolves the permission for actions that name a directory through a source or destination
 * directory argument. The check itself is done by MyDocumentsResolverHelper.ResolveDirectories.
 * This resolver only supplies a fixed list of argument names and the injected directory service.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System.Security.Claims;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Files.Entities;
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

public sealed class MyDocumentsDirectoryArgumentPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Unlike MyDocumentsDirectoryIdPermissionResolver, this list leaves out the generic id name,
    /// so an action's plain id argument is not passed to the helper.
    /// </summary>
    private static readonly string[] ArgumentNames = ["directoryId", "dirId", "toDirectoryId", "destId", "destDirId"];

    private readonly IDirectoryService _directoryService;

    public MyDocumentsDirectoryArgumentPermissionResolver(IDirectoryService directoryService)
    {
        _directoryService = directoryService;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        return MyDocumentsResolverHelper.ResolveDirectories(
            context,
            _directoryService,
            ArgumentNames);
    }
}
