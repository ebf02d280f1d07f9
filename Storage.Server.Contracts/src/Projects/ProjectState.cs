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
        Deleted = Delete,

        /// <summary>Task states of another version (ProjectTaskController, ProjectService); new values above the archive/delete bits.</summary>
        New = 1 << 6,
        InProgress = 1 << 7,
        Review = 1 << 8,
        Done = 1 << 9,

        /// <summary>Names of another version used by the 005 project, sprint and task repositories. Where the repository's own
        /// logic gives the meaning they name an existing value: the live task state (Default), a closed or completed item and
        /// the children it marks (Archive, ArchiveParent), the markers that a later Restore brings back (it restores children
        /// in 2, 8, 4 and 20); the others are new values far above the other bits.</summary>
        Default = Active,
        Closed = Archive,
        Closed2 = ArchiveParent,
        Completed = Archive,
        CompletedToRestore = ArchiveParent,
        DeletedToRestore = DeleteParent,
        SuspendedToRestore = DeleteParentArchive,
        Open = 1 << 20,
        Open2 = 1 << 21,
        Error = 1 << 22,
        Error2 = 1 << 23,
        Denied = 1 << 24,
        TimeOut = 1 << 25,
        Canceled = 1 << 26,
        Draft = 1 << 27,
        Suspended = 1 << 28,
        /// <summary>The state a restore gives the project and the marked children (005 ProjectRepository.UpdateState): live again.</summary>
        Restore = Active,

        /// <summary>Names of another version used by the ProjectService pieces (004 Projects). Archived, Undefined, Opened,
        /// Current and ReadyToDo name existing values (Opened, Current and ReadyToDo the live state Active, as 005 restores it
        /// and stores tasks); the others (project, sprint and task states of that version) are new values 1001-1020,
        /// outside the bits above, since ProjectService keeps them apart in its switches.</summary>
        Archived = Archive,
        Undefined = Unknown,
        Opened = Active,
        Created = 1001,
        FromArchived = 1002,
        ChildFromArchived = 1003,
        FromDeleted = 1004,
        ReadyToDo = Active,
        Overdue = 1006,
        Failed = 1007,
        InProgressPendingDeletion = 1008,
        OverduePendingDeletion = 1009,
        Blocked = 1010,
        SoftDelete = 1011,
        Inactive = 1012,
        /// <summary>The state ProjectService gives a new project or sprint; the live state that the project list reads as Opened.</summary>
        Current = Active,
        Planned = 1014,
        NoStart = 1015,
        Start = 1016,
        Approved = 1017,
        MarkToRemove = 1018,
        MarkToClose = 1019,
        IsRemoved = 1020,

        /// <summary>Marked to be deleted, as ProjectController of another version names it: the same as MarkToRemove.</summary>
        MarkForDeletion = MarkToRemove
    }
}
