/*
 * Describes a rejected upload: path, file name, extension, detected MIME type, reason and policy
 * violations. PolicyViolations starts as an empty list, so it is never null unless explicitly set
 * to null.
 */
using System.Collections.Generic;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class FileUploadBlockedUserActionJson : UserActionJsonBase
{
	public string Path { get; set; }
	public string FileName { get; set; }
	public string Extension { get; set; }
	public string DetectedMimeType { get; set; }
	public string Reason { get; set; }
	public List<FileUploadPolicyViolation> PolicyViolations { get; set; } = [];
}
