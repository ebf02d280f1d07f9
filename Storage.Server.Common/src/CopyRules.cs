namespace Storage.Server.Common
{
    /// <summary>
    /// What to do when a copied, moved, restored or uploaded file or folder meets one with the same
    /// name in the target folder. Copy (0) is the default when a request gives no rule.
    /// </summary>
    public enum CopyRules
    {
        /// <summary>Keep both: the incoming item gets a free name ("name (1)").</summary>
        Copy = 0,

        /// <summary>The incoming item is renamed to a free name.</summary>
        Rename = 1,

        /// <summary>The existing item is replaced by the incoming one.</summary>
        Replace = 2,

        /// <summary>The incoming item is left out; the existing one stays.</summary>
        Skip = 3,

        /// <summary>The incoming file becomes a new version of the existing one.</summary>
        NewVersion = 4,

        /// <summary>Nothing is written; the conflict is reported to the caller.</summary>
        CheckConflict = 5,

        /// <summary>The existing item is overwritten.</summary>
        Overwrite = 6,

        /// <summary>The existing file is replaced only when the incoming one is newer.</summary>
        CopyIfNewer = 7,

        /// <summary>The folders are merged: the incoming content is added into the existing folder.</summary>
        Inclusion = 8,

        /// <summary>A duplicate with a free name is made (copy of an item into its own folder).</summary>
        Duplicate = 9,

        /// <summary>The incoming item is added as it is, without a conflict check.</summary>
        JustAdd = 10,

        /// <summary>The incoming item is named automatically to a free name.</summary>
        AutoRename = 11,

        /// <summary>The existing item is kept as it is and the operation goes on.</summary>
        ContinueWithoutChange = 12
    }
}
