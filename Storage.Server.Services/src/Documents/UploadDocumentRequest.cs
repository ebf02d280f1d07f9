/*
 * Carries one upload through the document service: the FileResult, acting User, Device and
 * ApiContext, target DirectoryId or existing DocumentId, access rules and ids, link access,
 * checks, and a Result list.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Documents;

public sealed class UploadDocumentRequest
{
    public FileResult File { get; set; }
    /// <summary>
    /// Rules, RoleIds and UserIds are public fields, not properties, so tools that only see
    /// properties skip them, and an unset Rules holds default(CopyRules).
    /// </summary>
    public CopyRules Rules;
    public User User { get; set; }
    public Device Device { get; set; }
    public long DirectoryId { get; set; }
    public long[] RoleIds;
    public long[] UserIds;
    public long? DocumentId { get; set; }
    public List<DocumentDataModel> Result { get; set; }
    public LinkItem AccessByLink { get; set; }
    public bool SkipSaveAction { get; set; }
    public ApiContext ApiContext { get; set; }
    public FileUploadChecks Checks { get; set; }
}
