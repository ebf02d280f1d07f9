using System;

namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Numbers are stored in the action log, so existing values must not change. They are not assigned
/// in order, so check the whole list before picking a new one.
/// </summary>
public enum UserActionType
{
    Unknown = 0,

    ClearCalendar = 18,
    DeleteCalendar = 19,
    AddFavorite = 20,
    AddEvent = 21,
    Add = 22,
    AddDocument = 23,
    AddDirectory = 24,
    AddLink = 25,
    AddExternalLink = 26,
    AddFavoriteContact = 27,
    AddFavoriteDocument = 28,
    AddSingleLink = 29,
    AddDocumentLabel = 30,
    GetDocument = 40,
    GetDocuments = 41,
    GetDirectories = 42,
    GetSubDirectories = 43,
    GetDirectoryDetails = 44,
    GetFavorite = 45,       
    /// <summary>
    ///  Добавлены в закладки: проект
    /// </summary>
    AddFavoriteProject = 46,
    
    /// <summary>
    ///  Добавлены в закладки: Спринт проекта
    /// </summary>
    AddFavoriteProjectSprint = 47,
    
    /// <summary>
    /// The gaps between numbered blocks group related actions.
    /// </summary>
    CheckDirectoryRights = 80,
    CheckDocumentRights = 81,
    CheckEventRights = 82,
    CheckFileRights = 83,
    CopyDocument = 100,
    CopyDirectory = 101,
    DownloadDocument = 120,
    UploadDocument = 121,
    DownloadFile = 122,
    UploadFile = 123,
    DownloadDocumentByLink = 124,
    DocumentOpen = 125,
    DocumentOpenUid = 126,
    DocumentEdit = 127,
    DocumentShare = 128,
    /// <summary>
    ///      >>>>>>  Устарело, для новых сущностей нужно использовать конкретную динамическую ссылку.
    ///              Пока на клиенте полностью не перейдем на кастомные динамические ссылки.
    /// </summary>
    [Obsolete("Разделяем на действия DocumentShare  и EntityShareDirectory ")]
    EntityShare = 129,      //поделились сущностью, например документом или папкой
    /// <summary>
    /// The specific share actions sit next to the obsolete EntityShare, which is kept so stored 129
    /// values still map to a name.
    /// </summary>
    EntityShareEvent = 130, //Поделились событием
    EntityShareCalendar = 131, //поделились календарем
    EntityShareProjects = 132,

    /// <summary>
    ///      >>>>>>  Устарело, для новых сущностей нужно использовать конкретную динамическую ссылку.
    ///              Пока на клиенте полностью не перейдем на кастомные динамические ссылки.
    /// </summary>
    [Obsolete("Разделяем на действия UnEntityShareDocument и EntityShareDirectory")]
    UnEntityShare = 133,    //отменить общий доступ к сущности
    /// <summary>
    /// Specific replacements for the obsolete UnEntityShare (133).
    /// </summary>
    UnEntityShareDocument = 134, //отменить общий доступ к документу
    UnEntityShareDirectory = 135, //отменить общий доступ к папке
    
    
    EntityShareDirectory = 136, //поделились папкой
    MarkAsFavoritePost = 150,
    MarkAsFavoriteCluster = 151,
    MarkAsFavoriteTopic = 152,
    MarkAsFavoriteDocument = 153,
    MarkAsFavoriteDirectory = 154,
    MarkAsFavoriteNotification = 155,
    MarkAsFavoriteEvent = 156,
    MarkAsReadDirectory = 157,
    DeleteDocument = 180,
    DeleteDirectory = 181,
    DeleteFavorite = 182,
    DeleteFavoriteAll = 183,
    DeleteEvent = 184,
    DeleteNotification = 185,
    DeleteWidget = 186,
    RenameDirectory = 187,
    RenameDocument = 189,
    MoveDirectory = 190,
    RestoreDirectory = 191,
    DeleteTrashDocument = 192,
    DeleteGlobalTrashDocument = 193,
    DeleteDocumentLabel = 194,
    ChangeDocumentVersion = 195,
    DeleteTrashDirectory = 196,
    DeleteGlobalTrashDirectory = 197,
    ZipDirectory = 198,
    MoveDocument = 199,
    UnZipDocument = 200,
    RestoreDocument = 201,
    ZipDocument = 202,
    UnZipFromTheArchiveDocument = 203,
    UnZipFromTheArchiveDirectory = 204,
    SearchDocument = 220,
    UserLogin = 260,
    UserRefreshToken = 261,
    FirstLoginFromDevice = 262,
    AuthError = 263,
    Logout = 264,
    /// <summary>
    /// Логин 2.0
    /// </summary>
    UserAuth20Login = 265,
    /// <summary>
    /// Логин 2.0 error
    /// </summary>
    Auth20Error = 266,
    /// <summary>
    /// Логин error
    /// </summary>
    AuthLdapError = 267,
    DeleteUser = 268,
    DeleteUserWithTransfer = 269,
    /// <summary>
    /// Имперсонирование для суперадмина. С целью перехода в аккаунт клиента для поддержки
    /// </summary>
    ImpersonationLogin = 270,
    /// <summary>Impersonation session ended (UserActionsHelper GetModule, another version); the next free number after ImpersonationLogin.</summary>
    ImpersonationEnd = 271,
    /// <summary>Impersonation session expired (UserActionsHelper GetModule, another version); a new value.</summary>
    ImpersonationExpired = 272,
    /// <summary>Impersonation session revoked (UserActionsHelper GetModule, another version); a new value.</summary>
    ImpersonationRevoked = 273,
    /// <summary>An action made inside an impersonation session (UserActionsHelper GetModule, another version); a new value.</summary>
    ImpersonationAction = 274,
    UpdateNewsFeedSubscription = 320,
    UpdateUserSettings = 321,
    ChangeTokenDuration = 500,
    PasswordEnterCount = 501,
    AdminIpWhiteList = 502,
    UserIpWhiteList = 503,
    ChangeLdapSettings = 504,
    /// <summary>
    /// 4096 lies outside the 500s range used by its neighbours.
    /// </summary>
    ExternalSystemAction = 4096,
    /// <summary>
    /// The numbering goes on from 504 after ExternalSystemAction.
    /// </summary>
    DirectoryOpenUid = 505,
    AddProjectFlexibleTableLink = 506,
    ChangeProjectFlexibleTableLink = 507,
    RemoveProjectFlexibleTableLink = 508,
    CancelEvent = 509,
    BlockUser = 510,
    BlockUserWithTransfer = 511,
    MigrateUserData = 512,
    /// <summary>
    /// Пользователи импортированы из Excel/CSV.
    /// </summary>
    ImportUsers = 513,

    // ==========================================
    // Категории (Categories) — администрирование
    // ==========================================
    CreateAdministrativeCategory = 558,
    /// <summary>
    /// These follow 558 and come before 517, so source order is not numeric order.
    /// </summary>
    UpdateAdministrativeCategory = 559,
    DeleteAdministrativeCategory = 560,
    /// <summary>
    /// 517 and 518 are also the values of DeleteProjectTask and AddProjectLinkedTask. A stored
    /// value cannot tell these names apart, and converting it to text yields just one of them.
    /// </summary>
    AssignCategory = 517,
    UnassignCategory = 518,

    // ==========================================
    // Права доступа (Privileges) — блокировка/запрет загрузки
    // ==========================================
    FileUploadBlocked = 519,
    /// <summary>
    /// 519 to 521 are also the values of AddProjectSubTask, ChangeProjectTaskName and
    /// ChangeProjectTaskDescription. Each pair reads back as a single member.
    /// </summary>
    DocumentCollaboration = 520,
    /// <summary>
    /// Изменены настройки сессии текущего пользователя
    /// (устройства-браузеры, единая сессия на аккаунт).
    /// </summary>
    ChangeUserSessionSettings = 521,

    // ==========================================
    // Project Events
    // ==========================================
    AddProject = 514,
    /// <summary>
    /// The project block starts at 514 and overlaps the category, upload and session values above
    /// up to 521.
    /// </summary>
    AddProjectSprint = 515,
    AddProjectTask = 516,
    DeleteProjectTask = 517,
    AddProjectLinkedTask = 518,
    AddProjectSubTask = 519,
    ChangeProjectTaskName = 520,
    ChangeProjectTaskDescription = 521,
    AddProjectTaskAssignee = 522,
    DeleteProjectTaskAssignee = 523,
    AddProjectTaskTag = 524,
    FillProjectTaskCustomField = 525,
    SetProjectTaskDeadline = 526,
    ChangeProjectTaskDeadline = 527,
    DeleteProjectTaskDeadline = 528,
    AddProjectEntityStatus = 529,
    DeleteProjectEntityStatus = 530,
    ChangeProjectTaskStatus = 531,
    ChangeProjectDefaultEntityStatus = 532,
    ChangeProjectStatus = 533,
    ChangeProjectSprintStatus = 534,
    DeleteProjectTaskTag = 535,
    ChangeProjectTaskCustomField = 536,
    DeleteProjectLinkedTask = 537,
    DeleteProjectSubTask = 538,
    CopyProjectTask = 539,
    MoveProjectTask = 540,
    MoveProjectSprint = 541,
    MoveProject = 542,
    DeleteProjectSprint = 543,
    DeleteProject = 544,
    ArchiveProjectEntity = 545,
    ChangeProjectTaskPriority = 546,
    AddProjectTaskComment = 547,
    AddProjectTaskAttachment = 548,
    AddProjectEntityView = 549,
    ChangeProjectEntityView = 550,
    DeleteProjectEntityView = 551,
    /// <summary>
    /// Values from 552 onward are not project actions, even though they continue that numbering.
    /// </summary>
    UnblockUser = 552,
    UpdateUser = 553,
    DeleteDocumentVersion = 554,
    SetDocumentVersionName = 555,
    ChangeDocumentVersionName = 556,
    RemoveDocumentVersionName = 557,

    // ==========================================
    // Запрещающие политики (Quotas) — админская группа
    // ==========================================
    CreateProhibitingPolicy = 561,
    /// <summary>
    /// 563 is the highest value in the 500s block.
    /// </summary>
    UpdateProhibitingPolicy = 562,
    DeleteProhibitingPolicy = 563,

    /// <summary>A link with an end date was created (CreateLinkMessageHandler); the next free number after DeleteProhibitingPolicy.</summary>
    LinkCreateSoonEnds = 564,
    /// <summary>A link that never ends was created (CreateLinkMessageHandler).</summary>
    LinkCreateNeverEnds = 565,
    /// <summary>A folder was downloaded through the API as an archive (CreateArchiveDirectoryMessageHandler).</summary>
    APIDirDownload = 566,
    /// <summary>A file was downloaded through the API inside an archive (CreateArchiveDirectoryMessageHandler).</summary>
    APIFileDownload = 567,

    // Action kinds named by the UserActionService pieces (004 UserActions), numbered from 5000 so they collide with nothing above.
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AccessPolicyAdded = 5000,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AccessPolicyChanged = 5001,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AccessPolicyDeleted = 5002,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddAdministrativeCategory = 5003,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddDirectoryGroup = 5004,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddDocumentFromPortal = 5005,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddDocumentGroup = 5006,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddDocumentLinkGroup = 5007,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddFlexibleTableLinkToProject = 5008,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddSubscribeSearch = 5010,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddToFavorite = 5011,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddToIcsQueue = 5012,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddUser = 5013,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AdminCategoryCreated = 5014,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AdminCategoryDeleted = 5015,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AdminCategoryModified = 5016,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    All = 5020,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AnnotationCreated = 5021,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AnnotationEdited = 5022,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AnnotationResolved = 5023,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AssignDirectoryAdminCategory = 5024,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AssignDocumentAdminCategory = 5025,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    BlockAccount = 5026,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    BloggingUser = 5027,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CheckInFileVersion = 5032,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ClearDocumentInformationLinks = 5033,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ClearDocumentShare = 5034,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CollaborationStarted = 5035,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ConfirmShareByLink = 5037,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ConfirmShareOpenUid = 5038,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ConfirmShareToEmail = 5039,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CreateDirectory = 5041,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CreateDocument = 5042,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CreateDocumentInternal = 5043,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    CreateFolder = 5044,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Custom = 5045,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DatabaseError = 5046,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteApplicationFromInbox = 5047,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDirectoryGroup = 5048,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDocumentGroup = 5049,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDocumentToTrash = 5050,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDocumentVersionQualified = 5051,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteFolder = 5052,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteFolderObjectRepresentationCard = 5053,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteFolderToTrash = 5054,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteFromFavorite = 5055,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteLink = 5056,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteOutlookEvent = 5057,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeletePermanentlyDirectory = 5058,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteSubscribeSearch = 5059,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteToTrashStart = 5060,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DirectoryDeletedPersistentlyWithDocuments = 5061,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DirectoryMoving = 5062,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DirectoryOpenUidCreatedConfirmationCode = 5064,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentAutomaticConvert = 5067,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentCollaborationSessionChanged = 5069,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentCreated = 5070,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentDeletedPersistently = 5076,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentExportExceltoPdf = 5077,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentExportToPdf = 5078,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentExportToZip = 5079,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentLinkCommentChanged = 5081,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentLinkDeletedByLifetime = 5082,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentMoving = 5087,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentOscContentChanged = 5088,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentOscCreated = 5089,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentOscLinkCreated = 5090,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentOscLinkRemoved = 5091,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentRenamed = 5092,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentRestored = 5093,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentRestoredFromArchive = 5094,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentUpdateAttribute = 5096,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DownloadDocumentVersion = 5097,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DownloadFlexibleTableLinkFromProject = 5098,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditAdministrativeCategory = 5099,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDirectory = 5100,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDirectoryGroup = 5101,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocument = 5102,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentCard = 5103,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentCardIos = 5104,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentCardJson = 5105,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentGroup = 5106,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentInternal = 5107,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentNotes = 5108,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDocumentStart = 5109,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolder = 5110,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderCardIos = 5111,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderCardJson = 5112,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderNotes = 5113,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderObjectRepresentationCard = 5114,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderUserTemplateGroups = 5115,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFolderUserTemplates = 5116,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditUser = 5117,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EraseDocument = 5118,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EraseDocumentVersion = 5119,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EraseFolder = 5120,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EraseStart = 5121,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EventCreated = 5122,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EventDeleted = 5123,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EventRestored = 5124,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ExecuteSubscribeSearch = 5125,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ExpireAccount = 5126,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ExportPermissionsToExcel = 5127,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FailUserLogin = 5128,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FailUserResetPasswordRequest = 5129,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FavoriteAdded = 5131,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FavoriteChangeComment = 5132,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FavoriteChangeSortOrder = 5133,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FavoriteDeleted = 5135,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FileNotFoundError = 5150,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FileShareInternal = 5155,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FileTypeGroupCreated = 5156,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FileTypeGroupDeleted = 5157,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FileTypeGroupModified = 5158,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FolderNotFoundError = 5167,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FolderShareDowngrade = 5170,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FolderUpdateAttribute = 5172,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    FrogetDocumentLinkDeletedByLifetime = 5173,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GetDocumentByCurlJson = 5174,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GetDocumentFavorite = 5175,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GetDocumentInfo = 5176,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GetDocumentsDirectory = 5177,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    LinkToApplicationInbox = 5183,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    LoginOfTemporatilyBlockedUser = 5184,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MPDownloadFileBlocked = 5185,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MarkTagnameUserAction = 5186,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MergeUser = 5187,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MergeUserProfileFEA = 5188,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ModuleServerBaseSettingModifyAccess = 5193,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ModuleServerBaseSettingModifyCustomCode = 5194,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ModuleServerBaseSettingModifyValue = 5195,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ModuleServerBaseSettingSetDefaultValue = 5196,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ModuleServerBaseSettingValidationError = 5197,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MoveDocumentToArchive = 5198,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MoveDocumentToOtherDirectory = 5199,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    MoveDocumentToSameDirectory = 5200,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OnlyCurrent = 5201,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OnlyCurrentAndInner = 5202,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OnlyInner = 5203,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OpenDocumentFile = 5204,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OpenDocumentVersion = 5205,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OpenFlexibleTableLinkInProject = 5206,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    PerformerOnBehalf = 5207,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    PermanentlyBlockedUser = 5208,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    PostDocument = 5209,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ProjectFlexibleTableLinkCreated = 5214,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ProjectFlexibleTableLinkDeleted = 5216,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ProjectFlexibleTableLinkModified = 5217,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    PutDocument = 5219,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RecoverDocument = 5222,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefProfileEmailColumnCreated = 5223,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefProfileEmailColumnModified = 5224,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefProfileEmailColumnRemoved = 5225,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefProfileEmailColumnValueCreated = 5226,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefProfileEmailColumnValueModified = 5227,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RefreshSystemPermissions = 5228,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Report = 5229,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ResendConfirmShareByLinkCode = 5230,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RestApiAccessDenied = 5231,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RestoreDirectoryPermissionsToParent = 5232,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RestoreFolder = 5234,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ReturnDirectory = 5235,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RevokeCategory = 5236,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    SetAnnotationRead = 5237,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareByLinkAddedTempPassword = 5238,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareOpenUidAddedTempPassword = 5241,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskCreateDirectory = 5242,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskCreateDocument = 5243,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskCreateDocumentFromLocalArchive = 5244,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskDirectoryRestoredFromArchive = 5245,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskDirectoryRestoredFromLocalArchive = 5246,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskSentToUpdateDirectoryFromArchive = 5247,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StorageTaskSentToUpdateDocumentFromArchive = 5248,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    StrictIsolationDocumentChanged = 5249,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Subscribe = 5250,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    SuccessUserLogin = 5251,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    SuccessUserResetPasswordrequest = 5252,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    TransferLink = 5255,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UnblockAccount = 5257,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UnlockDocumentVersion = 5258,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UnlockUser = 5259,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UpdateDocumentByCurlJson = 5261,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UserSessionFinished = 5270,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    WriteError = 5271,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    WriteErrorEvenIfNoLogging = 5272,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddCalendarLink = 5273,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddFavoriteByLink = 5274,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    AddVersionLink = 5275,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ChangePassword = 5276,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ClearGlobalTrash = 5277,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ClearTrash = 5278,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Copy = 5279,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteCalendarLink = 5280,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDirectories = 5281,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteDocuments = 5282,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteEventById = 5283,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteFavoriteByLink = 5284,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteForever = 5285,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteVersion = 5286,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DeleteVersionLink = 5287,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DirectoryPropEdit = 5288,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DirectoryPropRemove = 5289,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentPropEdit = 5290,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DocumentPropRemove = 5291,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    DownloadLink = 5292,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Edit = 5293,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditArticle = 5294,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditCalendar = 5295,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditDescription = 5296,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditEvent = 5297,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditFSharePublicLink = 5298,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditName = 5299,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditProfile = 5300,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditProjectFlexibleTableLink = 5301,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditProjectFlexibleTableLinkValue = 5302,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditTags = 5303,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    EditUserSettings = 5304,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GetFavorites = 5305,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    GrantUserAdmin = 5306,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Login = 5307,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Move = 5308,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    NewCalendar = 5309,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    NewCalendarEvent = 5310,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    Open = 5311,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    OpenLink = 5312,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ProjectFlexibleTableLink = 5313,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RemoveDirectories = 5314,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    RemoveDirectory = 5315,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    SaveDocumentLink = 5316,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareCalendarLink = 5317,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareDirectoryLink = 5318,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareDocumentFilesPublicLink = 5319,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareFilesPublicLink = 5320,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareLink = 5321,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    ShareLinkAdd = 5322,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    TransferUserFiles = 5323,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UploadDocumentJoin = 5324,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UploadVersion = 5325,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UserSpaceIncrease = 5326,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    UserSpaceReduce = 5327,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    VaultUploadDocument = 5328,
    /// <summary>Named by 004 UserActionService (MapActionToView, GetUserActionDesc, MapExport, history lists); a new value.</summary>
    WithdrowUserAdmin = 5329,
    /// <summary>Named by 004 EntityEventsFixationService (change of a document's properties, of another version); a new value.</summary>
    EditDocumentWithJson = 5330,
    /// <summary>Named by 004 EntityEventsFixationService (removal of a document's file, of another version); a new value.</summary>
    RemoveFile = 5331,
    /// <summary>Named by 004 EntityEventsFixationService (replacement of a document's file, of another version); a new value.</summary>
    ReplaceFile = 5332,
    /// <summary>Named by 004 EntityEventsFixationService (change of a folder's restrictions, of another version); a new value.</summary>
    EditDirectoryRestriction = 5333,
    /// <summary>Adding a widget to the user's start page (006 WidgetsController, DoesNotUsed; removing one is DeleteWidget); a new value.</summary>
    WidgetAdd = 5334,
    /// <summary>Sign-in through the API sign-in of 006 LocalAuthenticationService ("Успешная авторизация через Api"), of another version; a new value.</summary>
    UserLoginViaApi = 5335,
    /// <summary>Sign-out through the API of 006 LocalAuthenticationService ("Выход из системы"), of another version; a new value.</summary>
    UserLogoutViaApi = 5336,

}
