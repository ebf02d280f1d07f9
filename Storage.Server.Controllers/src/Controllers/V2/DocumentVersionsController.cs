/*
 * Serves the versions of one document, whose ID comes from the route: listing them page by page,
 * renaming one, and deleting one, each version being addressed by fileId. Every action is guarded
 * by the same document-ID permission resolver with AllowEmpty set, and it hands the route IDs and
 * the current user to the version service, which does the work.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.DocumentVersions;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/documents/{id:long}/versions")]
[ApiController]
public sealed class DocumentVersionsController : BaseControllerV2
{
    private readonly IDocumentVersionService _versionService;

    public DocumentVersionsController(IDocumentVersionService versionService)
    {
        _versionService = versionService;
    }

    /// <summary>
    /// Paging takes an after-timestamp and after-file-id pair rather than an offset, and count
    /// defaults to 20; all of these values reach the service unchanged.
    /// </summary>
    [HttpGet]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GetVersions(
        long id,
        DateTime? afterTimestamp = null,
        long? afterFileId = null,
        int count = 20)
        => Ok(_versionService.GetVersions(new GetDocumentVersionsRequest
        {
            DocumentId = id,
            AfterTimestamp = afterTimestamp,
            AfterFileId = afterFileId,
            Count = count,
            User = CurrentUser
        }));

    [HttpPatch("{fileId:long}")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult SetName(long id, long fileId, [FromBody] SetDocumentVersionNameModel model)
    {
        // A missing body returns a plain 400 with a text message, before the service is called.
        if (model == null)
        {
            return BadRequest("model is required");
        }

        // ExpectedMetadataRevision is forwarded as ExpectedRevision along with RequestId, and what
        // the service does with them is up to it.
        return Ok(_versionService.SetName(new SetDocumentVersionNameRequest
        {
            DocumentId = id,
            FileId = fileId,
            Name = model.Name,
            ExpectedRevision = model.ExpectedMetadataRevision,
            RequestId = model.RequestId,
            User = CurrentUser
        }));
    }

    [HttpDelete("{fileId:long}")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Delete(long id, long fileId)
    {
        // Both the document ID and the version's fileId go to the service, and an empty 200 is
        // returned once that call comes back.
        _versionService.Delete(id, fileId, CurrentUser);
        return Ok();
    }
}
