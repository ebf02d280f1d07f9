/*
 * Integer codes of disk entity events, kept as plain int constants so they can be stored and
 * compared as numbers: general codes below 100, document events in the 100s and directory events
 * in the 200s.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Consts;

public static class DiskEntityEventsConsts
{
    /// <summary>
    /// Zero, the default of an int, stands for no known event.
    /// </summary>
    public const int Unknown = 0;

    public const int AccessRightsLost = 1;

    /// <summary>
    /// Each nested class starts at a multiple of 100 plus one, so the hundreds digit tells a
    /// document event from a directory event.
    /// </summary>
    public static class DocEvents
    {
        public const int Edited = 101;

        public const int Renamed = 102;

        public const int Moved = 103;

        public const int Deleted = 104;
    }

    public static class DirectoryEvents
    {
        public const int DirectoryRenamed = 201;

        public const int AttachedDocEdited = 202;

        public const int AttachedDocRenamed = 203;
        
        public const int DocAttached = 204;
        
        public const int DirectoryAttached = 205;
        
        public const int AttachedDirectoryRenamed = 206;
        
        public const int MoveEntityInDirectoryTree = 207;
        
        public const int MoveEntityFromDirectoryTree = 208;
        
        public const int DeleteEntityFromDirectoryTree = 209;

        public const int DirectoryMoved = 210;

        public const int DirectoryDeleted = 211;
    }
}
