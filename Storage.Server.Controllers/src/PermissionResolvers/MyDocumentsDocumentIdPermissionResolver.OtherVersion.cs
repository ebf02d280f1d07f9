/*
 * Resolves the permission for actions that address documents by id or documentId.
 * MyDocumentsResolverHelper.GetIds collects the ids from the action arguments. ResolveDocuments
 * then checks those ids using the document repository and the directory service.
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

public sealed class MyDocumentsDocumentIdPermissionResolver : IResolvedPermissionResolver
{
    /// <summary>
    /// Both the generic id and documentId are read, so either parameter name leads to the document
    /// check.
    /// </summary>
    private static readonly string[] ArgumentNames = ["id", "documentId"];

    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;

    public MyDocumentsDocumentIdPermissionResolver(
        IDocumentRepository documentRepository,
        IDirectoryService directoryService)
    {
        _documentRepository = documentRepository;
        _directoryService = directoryService;
    }

    public ResolvedPermissionResult Resolve(ActionExecutingContext context)
    {
        // GetIds runs first because its result is passed as the ids to check. Both calls read the
        // same action context.
        return MyDocumentsResolverHelper.ResolveDocuments(
            context,
            _documentRepository,
            _directoryService,
            MyDocumentsResolverHelper.GetIds(context, ArgumentNames));
    }
}
