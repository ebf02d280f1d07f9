/*
 * Resolves the permission for actions that address a directory by id or by one of several
 * directory argument names. The check is done by MyDocumentsResolverHelper.ResolveDirectories.
 * This class holds no state besides the injected directory service.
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

public sealed class MyDocumentsDirectoryIdPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// The generic id comes first, followed by the same names the directory-argument resolver uses.
    /// Actions whose id is a directory use this resolver.
    /// </summary>
    private static readonly string[] ArgumentNames = ["id", "directoryId", "dirId", "toDirectoryId", "destId", "destDirId"];

    private readonly IDirectoryService _directoryService;

    public MyDocumentsDirectoryIdPermissionResolver(IDirectoryService directoryService)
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
