/*
 * Holds one file upload policy: an optional customer, a mode, extension and MIME type lists,
 * timestamps, a version and a usage count.
 */
using System;

namespace Storage.Server.Dal.FileUploadPolicies
{
    public sealed class FileUploadPolicy
    {
        public long Id { get; set; }

        public int? CustomerId { get; set; }

        public string Name { get; set; }

        public bool IsSystem { get; set; }

        public FileUploadPolicyMode Mode { get; set; }

        /// <summary>
        /// Each array property starts empty rather than null, though a setter can still store null.
        /// </summary>
        public string[] Extensions { get; set; } = Array.Empty<string>();

        public string[] CustomExtensions { get; set; } = Array.Empty<string>();

        public bool ManualMimeCheckEnabled { get; set; }

        public string[] ManualMimeTypes { get; set; } = Array.Empty<string>();

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public long Version { get; set; }

        public long UsageCount { get; set; }
    }
}
