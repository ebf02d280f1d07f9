namespace Storage.Server.Contracts.Notifications
{
    /// <summary>
    /// Values are sparse and grouped by area; stored or sent numbers must stay fixed, so new
    /// members take unused numbers rather than renumbering.
    /// </summary>
    public enum UserNotificationType
    {
        Default = 0,
        DocumentShare = 1,
        DocumentComment = 2,
        DocumentMention = 3,
        MyDocumentComment = 4,
        EntitiesEventsSubscriptionDigest = 5,
        /// <summary>
        /// Sent when a subscription ends, either because its term ran out or because its counter
        /// did.
        /// </summary>
        EntitiesEventsSubscriptionEnded = 6, // подписка закончилась по истечению срока или счетчика 
        /// <summary> A document editor notification, links to the document (UserActionsHelper, another version); the next free number after EntitiesEventsSubscriptionEnded </summary>
        CollaboraNotification = 7,
        DlpScanCompleted = 20,
        DlpScanBlocked = 21,
        DlpScanError = 22,
        DlpUploadScan = 23,
        DlpShareScan = 24,
        DlpDownloadScan = 25,
        DlpExternalLinkScan = 26,
        DirectoryShare = 200,
        DirectoryExpiration = 202,
        RoomShare = 201,
        UserDataMigration = 203,
        /// <summary> A file sent in a room, links to the room (UserActionsHelper, another version); the next free number after UserDataMigration </summary>
        RoomMessageFile = 204,
        ProjectShare = 400,
        TaskCreated = 401,
        TaskDeleted = 402,
        TaskUpdated = 403,
        TaskMoved = 404,
        TaskStatusChanged = 405,
        TaskCommentAdded = 406,
        MyTaskDeleted = 420,
        MyTaskUpdated = 421,
        MyTaskMoved = 422,
        MyTaskStatusChanged = 423,
        MyTaskCommentAdded = 424,
        UnassignedFromTask = 425,
        AssignedToTask = 426,
        TaskCommentMention = 427,
        TaskAttachmentAdded = 429,
        /// <summary> Mention in a task description (UserActionsHelper, another version); the free number between TaskCommentMention and TaskAttachmentAdded </summary>
        TaskDescriptionMention = 428,
        /// <summary> Mention in a task checklist (UserActionsHelper, another version); the next free number after TaskAttachmentAdded </summary>
        TaskChecklistMention = 430,
        /// <summary> Task reminder, links to the project (UserActionsHelper, another version); a new value </summary>
        TaskReminder = 431,
        SprintCreated = 450,
        RoleAssigned = 500,
        RoleDeleted = 501,
        ImportantNewEmailMessage = 550,
        NewEmailMessage = 551,
        CalendareShare = 600,
        CalendareEventChancel = 601,
        CalendareEventInvite = 602,
        CalendareEventChange = 603,
        EventUpcomingNotification = 604,
        CalendarEventReaction = 605,
        /// <summary> Mentions in wiki pages, sections and comments (UserActionsHelper, another version); a new block of values </summary>
        WikiPageMention = 700,
        WikiSectionMention = 701,
        WikiCommentMention = 702,
        /// <summary> Group chat created, made admin, renamed (UserActionsHelper, another version); a new block of values </summary>
        GROUP_CHAT_CREATED = 800,
        GROUP_CHAT_MADE_ADMIN = 801,
        GROUP_CHAT_RENAME = 802
    }
}
