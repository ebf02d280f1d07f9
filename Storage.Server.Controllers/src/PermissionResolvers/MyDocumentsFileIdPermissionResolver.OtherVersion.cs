/*
 * Resolves the permission for actions whose id argument names a file. Resolve passes the fixed
 * argument list to a private wrapper. The wrapper collects the ids with
 * MyDocumentsResolverHelper.GetIds and hands them, with the document repository and directory
 * service, to MyDocumentsResolverHelper.ResolveFiles.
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

public sealed class MyDocumentsFileIdPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Only the generic id is read, in contrast to MyDocumentsFileArgumentPermissionResolver, which
    /// reads fileId.
    /// </summary>
    private static readonly string[] ArgumentNames = ["id"];

    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;

    public MyDocumentsFileIdPermissionResolver(
        IDocumentRepository documentRepository,
        IDirectoryService directoryService)
    {
        _documentRepository = documentRepository;
        _directoryService = directoryService;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        return ResolveFiles(context, ArgumentNames);
    }

    /// <summary>
    /// Takes the argument names as a parameter, so the same file check could run over another name
    /// list. It adds nothing beyond the helper calls.
    /// </summary>
    private ResolvedPermissionResult ResolveFiles(ActionExecutingContext context, IEnumerable<string> argumentNames)
    {
        return MyDocumentsResolverHelper.ResolveFiles(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, argumentNames));
    }
}
