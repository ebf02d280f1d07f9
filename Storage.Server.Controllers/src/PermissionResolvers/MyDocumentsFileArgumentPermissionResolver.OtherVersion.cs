/*
 * Resolves the permission for actions that take a fileId argument. The ids are collected with
 * MyDocumentsResolverHelper.GetIds, and ResolveFiles checks them against the document repository
 * and the directory service.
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

public sealed class MyDocumentsFileArgumentPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Only fileId is read. A generic id argument is ignored here;
    /// MyDocumentsFileIdPermissionResolver reads that one instead.
    /// </summary>
    private static readonly string[] ArgumentNames = ["fileId"];

    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;

    public MyDocumentsFileArgumentPermissionResolver(
        IDocumentRepository documentRepository,
        IDirectoryService directoryService)
    {
        _documentRepository = documentRepository;
        _directoryService = directoryService;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // The ids are gathered before ResolveFiles is called, and both steps read the same action
        // context.
        return MyDocumentsResolverHelper.ResolveFiles(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, ArgumentNames));
    }
}
