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

        /// <summary>Managing who a group is shared with (GroupsController of the other version); a new free bit.</summary>
        ShareManage = 1 << 18,

        /// <summary>Allow flag of another version's access masks (DirectoryAccessRightService compares Allow | Deny | None [| Reserved] as viewing); a new free bit.</summary>
        Allow = 1 << 19,

        /// <summary>Reserved flag of another version's access masks (DirectoryAccessRightService); a new free bit.</summary>
        Reserved = 1 << 20,

        /// <summary>Read access by its letter code (UserService.CanAccess, 006 EmailExportService of another version): the same as Read</summary>
        R = Read,

        /// <summary>Letter code N of another version (UserService.CanAccess: a super-admin profile seen by a super-admin only); a new free bit</summary>
        N = 1 << 21,

        /// <summary> Every right on the entity (name of another version: 004 Emails, Documents; 006, 009); the same as Full </summary>
        All = Full,

        /// <summary> Managing the entity (name of another version: 004 Emails, Documents); the same as Full </summary>
        Manage = Full,

        /// <summary> Viewing (name of another version: 010 ExternalLinkStatisticsService, 004, 006); the same as Read </summary>
        View = Read,

        /// <summary> Downloading (name of another version: 010 ExternalLinkStatisticsService, 004, 006); the same as CanDownload </summary>
        Download = CanDownload,

        /// <summary> Viewing and applying a signature only (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        ViewApplySignOnly = 1 << 22,

        /// <summary> Editing with review (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        Modify = 1 << 23,

        /// <summary> Reviewing with editing (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        RealReview = 1 << 24,

        /// <summary> Full editing (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        RealWrite = 1 << 25,

        /// <summary> Reviewer (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        Reviewer = 1 << 26,

        /// <summary> No applying signatures (editor turns copying off) (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        PreventApplyingSignature = 1 << 27,

        /// <summary> No changing charts (editor turns printing off) (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        PreventChangingChart = 1 << 28,

        /// <summary> No saving from the editor (document editor links of another version: 010 JwtDocumentServerManager); a new free bit </summary>
        PreventSaving = 1 << 29,

        /// <summary> Read-only link (document editor links of another version: 010 JwtDocumentServerManager), compared with == where its other copy compares with 0; the same as Read </summary>
        ReadOnly = Read,

        /// <summary>Read access as ProjectController of another version names it: the same as Read.</summary>
        Reader = Read,

        /// <summary>Access to a folder through WebDAV only (006 WebDavRepository of another version, tried after Read); a new free bit.</summary>
        WebDavAccess = 1 << 30,

        /// <summary>Sending a notification or change to the others who have the document open (008 DocumentSyncService.SendNotify/Changed; opening needs Read): the same as Read, as the editor's document chat is open to read-only links too (010 JwtDocumentServerManager.GetPermission).</summary>
        Notify = Read,
    }
}
