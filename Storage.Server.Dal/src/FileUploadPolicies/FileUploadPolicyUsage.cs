/*
 * Holds one usage row for an upload policy: a quota id with its name, size and assignment count.
 */
namespace Storage.Server.Dal.FileUploadPolicies
{
    public sealed class FileUploadPolicyUsage
    {
        public long QuotaId { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public long AssignmentCount { get; set; }
    }
}
