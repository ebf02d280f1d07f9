namespace Storage.Server.Contracts
{
    /// <summary>
    /// Each member has an explicit number, so renumbering changes every stored or transmitted code.
    /// 10, 12, 13, 20 to 29 and 59 are unassigned.
    /// </summary>
    public enum EntityTypes
    {
        Unknown = 0,
        File = 1,
        Document = 2,
        Directory = 3,
        /// <summary>A folder is a directory.</summary>
        Folder = Directory,
        Customer = 4,
        User = 5,
        Favorite = 6,
        Event = 7,
        Call = 8,
        Visitor = 9,
        /// <summary>
        /// Numbering jumps from 11 to 14 here. A new member must not take a value that is already
        /// in use.
        /// </summary>
        Birthday = 11,
        Calendar = 14,
        Contact = 15,
        Application = 16,
        UserGroup = 17,
        ClientApplication = 18,
        DocumentLabel = 19,
        /// <summary>
        /// Numbering restarts at 30 after 19.
        /// </summary>
        OfflineDocument = 30,
        EmailFolder = 31,
        EmailMessage = 32,
        EmailAttachment = 33,
        /// <summary>An e-mail attachment, as the link, favourites and shared-link services of 004 name it: the same as EmailAttachment.</summary>
        Attachment = EmailAttachment,
        Role = 34,
        EventParticipant = 35,
        AddressBook = 36,
        ChangeEvent = 37,
        Project = 38,
        ProjectTask = 39,
        ProjectTaskActivity = 40,
        Sprint = 41,
        Auth = 42,
        CancelEvent = 43,
        AcceptEvent = 44,
        DeclineEvent = 45,
        TentativeEvent = 46,
        Room = 47,
        UserEmail = 48,
        Groups = 49,
        FlexibleTable = 50,
        Settings = 51,
        UpcomingEventNotification = 52,
        MenuTail = 53,
        CustomView = 54,
        ProjectAttachment = 55,
        SharedLink = 56,
        Category = 57,
        /// <summary> A flagged sprint used as a custom task list: its statuses are keyed by its own id (ProjectService, another version); a new value </summary>
        TaskCustomList = 58,
        /// <summary>A user's avatar, reached by a link (LinkService of 004).</summary>
        UserAvatar = 60,
        /// <summary>A document of a project, reached by a link (LinkService of 004).</summary>
        ProjectDocument = 61,
        /// <summary>The content of an uploaded file, as blocked by the file group rules (FileGroupValidationService of 004).</summary>
        FileContent = 63,
        /// <summary> Invitation to an event, beside ChangeEvent and CancelEvent (keys of the calendar notification e-mails, another version); a new value </summary>
        Invites = 62,
        /// <summary>Internal documents, listed with Document in a document's history (UserActionService of 004); a new value.</summary>
        InternalDocuments = 64,
        /// <summary>Document vault (a link to one document) (004 DocumentService/DirectoryService of another version); a new value.</summary>
        DocVault = 65,
        /// <summary>Global entity, only rights from the access-rights service (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Global = 66,
        /// <summary> Entity types of the e-mail notifications of another version (EmailNotifyService.SendEventNotification, UserEventNotificationsService of 004); new values, no aliases since the hash takes the name </summary>
        CalendarEvent = 67,
        CalendarEventProposalDate = 68,
        Comment = 69,
        UserEventNotification = 70,
        ContactCard = 71,
        TimesheetRecord = 72,
        /// <summary>A sign-in link: opening it signs the link's owner in (006 LinkController, another version); a new value.</summary>
        AuthorizeLink = 73,
        /// <summary>A short link whose target is served like a document (006 LinkController, another version); a new value.</summary>
        ShortLink = 74,
        /// <summary>A document template, linked and scanned like a document (006 LocalLinkService, another version); a new value.</summary>
        DocumentTemplate = 75,

        // Other names of the same entity types used by the PostgreSQL repositories.
        /// <summary> "No entity type" as the access policies and user access excludes name it </summary>
        None = Unknown,
        /// <summary> "No entity type" as the user access excludes name it </summary>
        Undefined = Unknown,
        /// <summary>The same as Calendar.</summary>
        Calendars = Calendar,
        /// <summary>A room (quota relations join it to DocumentDirectories); the same as Room.</summary>
        RoomMember = Room,
        /// <summary>A project, as ProjectController of another version names it ("a project (TaskList)").</summary>
        TaskList = Project,
        /// <summary>A project task, as ProjectController of another version names it.</summary>
        Task = ProjectTask,
        /// <summary>A user's profile, as UserProfileService of another version names it for quota relations: the same as User.</summary>
        Profile = User
    }

    public enum ItemOrigin
    {
        Local = 0,
        Ldap = 1
    }

    public enum SortMode
    {
        Evbera = 0,
        Desc = 1,
        /// <summary>Ascending order; the same as Evbera.</summary>
        Ascending = Evbera,
        /// <summary>Descending order; the same as Desc.</summary>
        DESC = Desc,
        /// <summary>Descending order; the same as Desc (EmailController of another version).</summary>
        Descending = Desc
    }
}
