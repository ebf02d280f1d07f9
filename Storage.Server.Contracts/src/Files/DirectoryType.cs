using System;

namespace Storage.Server.Contracts.Files
{
    [Flags]
    public enum DirectoryType
    {
        /// <summary>
        /// Unknown is -1, which has every bit set. Unknown.HasFlag(x) is therefore true for any x.
        /// </summary>
        Unknown = -1,
        Default = 0,
        /// <summary>No flag set; the same as Default.</summary>
        None = Default,
        Public = 1 << 0, // 1
        Private = 1 << 1, // 2
        Common = 1 << 2, //4
        SharedAccess = 1 << 3, // 8
        MyDocument = 1 << 4, // 16
        Photo = 1 << 5, // 32
        Video = 1 << 6, //64 
        Audio = 1 << 7, //128
        Virtual = 1 << 8, //256
        Favorite = 1 << 9, //512
        InProject = 1 << 10, //1024
        LastDocuments = 1 << 11, //2048
        Rooms = 1 << 12, //4096

        FileDepot = 1 << 13, //8192

        Room = 1 << 14, //16384

        /// <summary>
        /// Dialogs is 1&lt;&lt;15, or 32768.
        /// </summary>
        Dialogs = 1 << 15,
        /// <summary>
        /// Customer-wide root created once per customer from the patterns (OwnerId = -CustomerId).
        /// A bit of its own (no value is given by the code): 1&lt;&lt;16, or 65536.
        /// </summary>
        UserRoot = 1 << 16,
        /// <summary>
        /// Customer-wide archive created once per customer from the patterns (OwnerId = -CustomerId).
        /// A bit of its own (no value is given by the code): 1&lt;&lt;17, or 131072.
        /// </summary>
        Archive = 1 << 17,
        /// <summary>
        /// Filter value of a folder request: folders the owner has not excluded from sharing.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;18, or 262144.
        /// </summary>
        ShareAllowed = 1 << 18,
        /// <summary>
        /// Customer-wide shared folders (OwnerId = -CustomerId), created once per customer on user import.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;19, or 524288.
        /// </summary>
        Shareds = 1 << 19,
        /// <summary>
        /// Customer-wide inbox of the shared folders (OwnerId = -CustomerId), created once per customer on user import.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;20, or 1048576.
        /// </summary>
        SharedsInbox = 1 << 20,
        /// <summary>
        /// Folder of an external user: a folder moved into it goes back to its original owner (MoveDirectoryMessageHandler).
        /// A bit of its own (no value is given by the code): 1&lt;&lt;21, or 2097152.
        /// </summary>
        ExternalUser = 1 << 21,

        /// <summary>
        /// The user's folder for saved e-mail attachments (004 EmailService, DocumentService, DirectoryService of another version);
        /// the next free bit, 1&lt;&lt;22.
        /// </summary>
        Mail = 1 << 22,

        /// <summary>
        /// Trash is 1&lt;&lt;27, or 134217728, far above the other bits.
        /// </summary>
        Trash = 1 << 27,

        GlobalTrash = 369098752,

        // Names of the same types used by the repositories of another version (005/011).

        /// <summary> Ordinary folder: no special type bit </summary>
        Folder = Default,

        /// <summary> Public folder (the "publicType" every user may see) </summary>
        PublicPersonal = Public,

        /// <summary> Organisation root ("Общие" / "Common") </summary>
        Root = Common,

        /// <summary> Organisation root owned by the organisation (OwnerId = -CustomerId) </summary>
        PublicOrganization = Common,

        /// <summary> Organisation trash owned by the organisation (OwnerId = -CustomerId) </summary>
        PublicOrganizationTrash = GlobalTrash,

        /// <summary> The user's own trash, "Моя корзина" (DirectoryAccessRightService of another version): the same as Trash </summary>
        MyTrash = Trash,

        /// <summary> The common (organisation) trash (DirectoryAccessRightService of another version): the same as GlobalTrash </summary>
        CommonTrash = GlobalTrash,

        /// <summary> The trash of form-filling rooms, which the global trash carries together with the common one
        /// (DirectoryAccessRightService of another version): the same as GlobalTrash </summary>
        FormFillingRoomsTrash = GlobalTrash,

        /// <summary> User's own documents ("Мои документы" / "My documents") </summary>
        Personal = MyDocument,

        /// <summary> User's own documents (MyDocument) </summary>
        MyDocuments = MyDocument,

        /// <summary> Favourites (Favorite) </summary>
        Favorites = Favorite,

        /// <summary> Recently read documents (LastDocuments) </summary>
        Recent = LastDocuments,

        /// <summary> Shared with the user (005 DocumentRepository, 004 DirectoryService): the same as SharedAccess </summary>
        Shared = SharedAccess,

        /// <summary> Scope of the 005 DocumentRepository: the user's own documents that have rights or a share. A bit of its own: 1&lt;&lt;29 (1&lt;&lt;22 is Mail) </summary>
        Own = 1 << 29,

        /// <summary>Folder the audit (user actions) exports are saved in (UserActionsController of another version); a new free bit.</summary>
        Audit = 1 << 23,

        /// <summary>Virtual folder "available to me" (display names of 007 DocumentsConsts of another version); a new free bit.</summary>
        Available = 1 << 24,

        /// <summary>The user's folder for calendar event materials (EventService stores e-mail attachments of events there); a new free bit (1&lt;&lt;25 is part of GlobalTrash).</summary>
        CalendarMaterials = 1 << 30,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SharedByMe = -2,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Local = -3,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        CurrentAttachTrash = -4,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Profile = -5,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        GlobalProfile = -6,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        MyProfile = -7,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SpecialProject = -8,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        ProjectArchive = -9,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        PrivateEditing = -10,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Global = -11,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Link = -12,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        ExtensionLink = -13,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        DocumentsBoard = -14,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Storage = -15,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        StoragesFolder = -16,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        StoragesDirectory = -17,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        RoleStorage = -18,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SkdFolder = -19,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        FilesSyncStorage = -20,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        DescriptionFolder = -21,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SystemRoot = -22,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        System = -23,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SYSTEM_MODULE_DIRECTORY = -24,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        DepartmentRoot = -25,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        FamilyFolder = -26,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        TracebackArchive = -27,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Templates = -28,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        PatternsDirectory = -29,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        RestoreDirectory = -30,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Library = -31,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SearchSavedPartition = -32,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        History = -33,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        ExternalMessengers = -34,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Applications = -35,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Sortdir = -36,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SortData = -37,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        InternalDocuments = -38,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SBISDocumentBook = -39,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        InternalBasic = -40,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        CustomerBasic = -41,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        UserDirectoryRecycleBinNew = -42,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        TrashDirectory = -43,
        /// <summary>Folder type of another version (004 DocumentService/DirectoryService); this version has no such folder: a distinct negative value that no folder carries.</summary>
        SharedCustomerTrash = -44,
        /// <summary>Folder type of another version (004 ProhibitingPoliciesService: folder of chat video messages); this version has no such folder: a distinct negative value that no folder carries.</summary>
        VideoMessages = -45,
        /// <summary>The user's documents as 004 ProhibitingPoliciesService and 006 DocumentDirectoryController name them: the same as MyDocument.</summary>
        Documents = MyDocument,
        /// <summary>Folder type of another version (006 LocalDocumentService: no copies into or out of it, no new files in it); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Screenshots = -46,
        /// <summary>Folder type of another version (006 LocalDocumentService: files attached to project comments, no copies or new files in it); this version has no such folder: a distinct negative value that no folder carries.</summary>
        ProjectComments = -47,
        /// <summary>Section of another version (006 DocumentDirectoryController: a section root opened by its type); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Incoming = -48,
        /// <summary>Section of another version (006 DocumentDirectoryController: a section root opened by its type); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Outgoing = -49,
        /// <summary>Section of another version (006 DocumentDirectoryController: a section root opened by its type); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Shortcut = -50,
        /// <summary>Folder type of another version (006 DocumentDirectoryController: the one type besides a plain folder that AddSubDirectory may create); a distinct negative value.</summary>
        Secure = -51,
        /// <summary>Folder type of another version (009 MigrateUserDataMessageHandler: a department documents recycle bin, not migrated); this version has no such folder: a distinct negative value that no folder carries.</summary>
        DepartmentDocumentsRecycle = -52,
        /// <summary>Folder type of another version (009 MigrateUserDataMessageHandler: a rule root, not migrated); this version has no such folder: a distinct negative value that no folder carries.</summary>
        RuleRoot = -53,
        /// <summary>Folder type of another version (009 CsvExportDataFromCsToCdCommand: the root that folders of type 10 of the imported system go to); this version has no such folder: a distinct negative value that no folder carries. Recently created documents.</summary>
        RecentCreated = -54,
        /// <summary>Folder type of another version (009 CsvExportDataFromCsToCdCommand: the root that folders of type 1 of the imported system go to); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Users = -55,
        /// <summary>Folder type of another version (009 CsvExportDataFromCsToCdCommand: the root that folders of type 3 of the imported system go to); this version has no such folder: a distinct negative value that no folder carries. The user's signatures.</summary>
        MySigns = -56,
        /// <summary>Folder type of another version (009 CsvExportDataFromCsToCdCommand: the root that folders of type 12 of the imported system go to); this version has no such folder: a distinct negative value that no folder carries.</summary>
        Content = -57
    }
}
