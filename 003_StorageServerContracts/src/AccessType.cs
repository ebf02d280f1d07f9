using System;

namespace Storage.Server.Contracts
{
    /// <summary>
    /// Deny, OnlyUpload, FreeBusy and CanDownload are negative, so their bits reach the sign bit.
    /// Deny is -4096 and also includes the Lock bit, 4096. Read is 0, so HasFlag(Read) is always
    /// true.
    /// </summary>
    [Flags]
    public enum AccessType
    {
        Deny = -(1 << 12),

        OnlyUpload = -(1 << 10),
    
        FreeBusy = -(1 << 6),

        CanDownload = -(1 << 4),

        Read = 0,

        /// <summary> No right beyond reading; the same value as <see cref="Read"/>. </summary>
        None = Read,

        /// <summary> No access level asked for: the same as <see cref="None"/> (EmailAccessRightsService's default) </summary>
        NotSet = None,

        Comment = 1,

        Review = 1 << 1,

        Write = 1 << 2,

        /// <summary> Editing; the same value as <see cref="Write"/>. </summary>
        Edit = Write,

        Delete = 1 << 3,

        FullInternal = 1 << 8,

        Full = 1 << 9,

        Lock = 1 << 12,

        LockPrint = 1 << 13,

        LockCopy = 1 << 14,

        LockDownload = 1 << 15,

        Guest = 1 << 16,

        /// <summary> Owner of the entity: above every granted right </summary>
        Owner = 1 << 17,
    }
}
