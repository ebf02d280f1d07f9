/*
 * Describes one upload policy that an upload broke: the policy's id, name and mode, the reason,
 * the matched extension and the expected MIME types.
 */
using Storage.Server.Dal.FileUploadPolicies;

namespace Storage.Server.Services.FileGroups.Entities;

public sealed class FileUploadPolicyViolation
{
    public long PolicyId { get; set; }

    public string PolicyName { get; set; }

    public FileUploadPolicyMode PolicyMode { get; set; }

    public FileGroupValidationReason Reason { get; set; }

    public string MatchedExtension { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] ExpectedMimeTypes { get; set; } = System.Array.Empty<string>();
}
