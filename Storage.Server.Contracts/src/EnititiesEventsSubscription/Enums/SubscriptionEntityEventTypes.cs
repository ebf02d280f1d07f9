using Storage.Server.Contracts.EnititiesEventsSubscription.Consts;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

/// <summary>
/// Event types of the subscription report (004 EntityEventsReportService) under the names of
/// another version: the same stored codes as <see cref="DiskEntityEventsConsts"/>. The events of
/// the subscribed item itself (report priority 0) are the document events and the folder's own
/// rename, move and removal; the rest are events inside a subscribed folder.
/// </summary>
public static class SubscriptionEntityEventTypes
{
    /// <summary>Document edited (self).</summary>
    public const int RecordCreation = DiskEntityEventsConsts.DocEvents.Edited;
    /// <summary>Document renamed (self).</summary>
    public const int FileNameChange = DiskEntityEventsConsts.DocEvents.Renamed;
    /// <summary>Document moved (self).</summary>
    public const int Moving = DiskEntityEventsConsts.DocEvents.Moved;
    /// <summary>Document removed to the trash (self).</summary>
    public const int DeletionToRecycleBin = DiskEntityEventsConsts.DocEvents.Deleted;

    /// <summary>Folder renamed (self).</summary>
    public const int AttachedFileRename = DiskEntityEventsConsts.DirectoryEvents.DirectoryRenamed;
    /// <summary>Folder moved (self).</summary>
    public const int AttachedFileTransmission = DiskEntityEventsConsts.DirectoryEvents.DirectoryMoved;
    /// <summary>Folder removed (self).</summary>
    public const int AttachedFileDeletion = DiskEntityEventsConsts.DirectoryEvents.DirectoryDeleted;

    /// <summary>A document in the folder edited.</summary>
    public const int HeaderLabelEditing = DiskEntityEventsConsts.DirectoryEvents.AttachedDocEdited;
    /// <summary>A document in the folder renamed.</summary>
    public const int AttachedFileSubstitution = DiskEntityEventsConsts.DirectoryEvents.AttachedDocRenamed;
    /// <summary>A document added to the folder.</summary>
    public const int FileCreation = DiskEntityEventsConsts.DirectoryEvents.DocAttached;
    /// <summary>A folder added to the folder.</summary>
    public const int CatalogAddition = DiskEntityEventsConsts.DirectoryEvents.DirectoryAttached;
    /// <summary>A folder in the folder renamed.</summary>
    public const int DocumentFolderRename = DiskEntityEventsConsts.DirectoryEvents.AttachedDirectoryRenamed;
    /// <summary>An item moved into the folder tree.</summary>
    public const int Restore = DiskEntityEventsConsts.DirectoryEvents.MoveEntityInDirectoryTree;
    /// <summary>An item moved out of the folder tree.</summary>
    public const int MovingOut = DiskEntityEventsConsts.DirectoryEvents.MoveEntityFromDirectoryTree;
    /// <summary>An item removed from the folder tree.</summary>
    public const int Deletion = DiskEntityEventsConsts.DirectoryEvents.DeleteEntityFromDirectoryTree;
}
