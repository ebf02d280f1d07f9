/*
 * Outcome of validating a file name: the allowed flag, message, group name, pattern, reason,
 * extension, detected MIME type and any policy violations.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.FileGroups.Entities;

public sealed class FileGroupValidationResult
{
    public bool IsAllowed { get; set; }

    public string Message { get; set; }

    public string GroupName { get; set; }

    public string Pattern { get; set; }

    public FileGroupValidationReason Reason { get; set; }

    public string Extension { get; set; }

    public string DetectedMimeType { get; set; }

    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check unless it is
    /// reassigned.
    /// </summary>
    public List<FileUploadPolicyViolation> PolicyViolations { get; set; } = new();
}
