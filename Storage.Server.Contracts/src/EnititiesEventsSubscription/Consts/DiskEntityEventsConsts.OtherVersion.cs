/*
 * Integer codes for disk entity events, grouped by range: the common codes are 0 and 1, document
 * codes start at 101 and directory codes at 201, so the hundreds digit shows the group.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Consts;

public static class DiskEntityEventsConsts
{
    #region Common Events

    public const int Unknown = 0;

    public const int AccessRightsLost = 1;

    #endregion
    
    public static class DocEvents
    {
        /// <summary>
        /// Document codes start at 101, so they never collide with the common codes 0 and 1.
        /// </summary>
        public const int Edited = 101;
        public const int Renamed = 102;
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
    }
}
