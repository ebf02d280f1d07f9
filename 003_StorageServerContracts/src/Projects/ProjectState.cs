namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Values must stay equal to ArchiveOperationType. DeleteFromArchive is 18 = Delete | Archive,
    /// and DeleteParentArchive is 20 = Delete | ArchiveParent.
    /// </summary>
    public enum ProjectState // должно совпадать с ArchiveOperationType
    {
        Unknown = 0, // 0
        Active = 1,  // 1
        Archive = 2, // 2
        ArchiveParent = 4, // 4
        DeleteParent = 8, // 8
        Delete = 16, // 16
        DeleteFromArchive = 18, // 18
        DeleteParentArchive = 20, // 20
        /// <summary>The same as Delete.</summary>
        Deleted = Delete
    }
}
