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

    // Names of the same actions used by files of another version.

    /// <summary>
    /// A plain document move (IDocumentService.MoveDocument's default).
    /// </summary>
    DOCUMENT_MOVE = MoveDocument,
}
