namespace Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Numbering jumps from 6 to 10. The values 7 to 9 are unassigned.
    /// </summary>
    public enum LinkLifeTimeType
    {
        SingleCall = 0,
        FiveMinutes = 1,
        OneHour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6,
        Unlimited = 10,
        Internal = 11,
        SingleUnlimited = 12,
        TimeLimit = 13,
        HideUnlimited = 14,
        DsSingleCall = 15,

        /// <summary> The same as FiveMinutes (a "minute" link lives five minutes) </summary>
        Minute = FiveMinutes,

        /// <summary> The same as OneHour </summary>
        Hour = OneHour,

        /// <summary> A lifetime of another version that never expires by lifetime (CheckLink of 005/011);
        /// a value of its own (as Unlimited it made every unlimited link expire on its first read) </summary>
        Permanent = 36,

        /// <summary> Marked for deletion; the next free number after DsSingleCall </summary>
        NearDelete = 16,

        /// <summary> A link to a business process task, addressed as "/link/{Uid}" (UserActionsHelper, another version); the next free number after NearDelete </summary>
        BusinessProcessTask = 17,

        /// <summary>A protected link, opened with share rights like an unlimited one (LinkService of 004).</summary>
        Protected = 18,

        /// <summary>A removed link (LinkService of 004).</summary>
        Removed = 19,

        /// <summary>A link with no lifetime set (LinkService of 004).</summary>
        None = 20,

        /// <summary>Lifetimes of external links that DocumentSessionService (004) refreshes along with Day..Year.</summary>
        ThreeYears = 21,
        FiveYears = 22,
        TenYears = 23,
        ThirtyDays = 24,
        SixMonths = 25,

        /// <summary>A link that lives as long as its entity (ProjectController of another version): the same as Unlimited.</summary>
        EntityLifeTime = Unlimited,

        /// <summary>A link to a document that may be an older one than its target: the download checks the user's rights to the document (006 LocalDocumentService of another version); a new value.</summary>
        NotLastVersionOfDocument = 26,

        /// <summary>A link to a previous version file of a document (its Version holds the file id) (006 LocalDocumentService of another version); a new value.</summary>
        PreviousVersionFile = 27,

        /// <summary>Editor key link of a document opened by its id (006 LocalDocumentsService of another version); a new value.</summary>
        GetKeyOne = 28,

        /// <summary>Editor key link made from a folder or one-time link for one of its documents (006 LocalDocumentsService of another version); a new value.</summary>
        GetKeyFour = 29,

        /// <summary>Link to an editor version file, valid four hours (006 LocalDocumentsService of another version): the same as
        /// PreviousVersionFile, the link whose Version file the download serves (as a value of its own the editor history
        /// links served the current file).</summary>
        GetKeyFive = PreviousVersionFile,

        /// <summary>A link that opens its document in the editor once, through a new key link (006 LocalDocumentsService of another version); a new value.</summary>
        OneTimeOpenFile = 31,

        /// <summary>An external link: no lifetime check for anonymous callers, the kind GetByIds lists (006 LocalLinkService of another version); a new value.</summary>
        External = 32,

        /// <summary>An internal link that never opens anonymously (006 LocalLinkService of another version); a new value.</summary>
        InternalOnly = 33,

        /// <summary>A link open to anyone: CheckRights answers true without a signed-in user (006 LinkController of another version); a new value.</summary>
        RevocationKey = 34,

        /// <summary>A download link that needs a signed-in user: Info refuses it anonymously (006 LinkController of another version); a new value.</summary>
        AuthDownload = 35
    }
}
