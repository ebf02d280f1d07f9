/*
 * Holds cleanup bookkeeping for one directory: its id, its type and five long version counters.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities;

public class DirectoryCleanupState
{
    public long DirectoryId { get; set; }

    public long DirectoryType { get; set; }

    public long LastCleanupStructureVersion { get; set; }
    public long LastCleanupMinAccessRightsVersion { get; set; }
    public long LastCleanupCompanyPoolVersion { get; set; }
    public long LastVersionDeletionVersion { get; set; }
    public long LastCandidateMinAccessRightsVersion { get; set; }

    public DirectoryCleanupState(long directoryId, DirectoryType type)
    {
        DirectoryId = directoryId;
        // The DirectoryType enum is stored as its integer value in a long property. The five
        // counters stay at 0 until they are set.
        DirectoryType = (int)type;
    }
}
