/*
 * Reads DirectoryCleanupState rows for many directory ids. It marks batches of directories of one
 * DirectoryType as checked or scheduled, and DeleteOrphans returns an int count.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IDirectoryCleanupStateRepository
{
    ICollection<DirectoryCleanupState> Get(ICollection<long> directoryIds);
    void MarkChecked(ICollection<long> directoryIds, DirectoryType directoryType);
    void MarkScheduled(ICollection<long> directoryIds, DirectoryType directoryType);
    int DeleteOrphans();
}
