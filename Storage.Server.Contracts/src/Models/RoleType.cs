namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Тип пользователя (обычный, администратор, суперадминистратор)
    /// </summary>
    public enum RoleType
    {
        /// <summary> Обычный пользователь </summary>
        User = 0,

        /// <summary> Администратор </summary>
        Admin = 1,

        /// <summary> Суперадминистратор </summary>
        SuperUser = 2,

        /// <summary> Гость, недоступен для входа в админку </summary>
        Guest = 3,

        /// <summary>
        /// All, Support and the members after it have no summary. Their numbers continue in
        /// sequence after Guest.
        /// </summary>
        All = 4,

        Support = 5,

        /// <summary> Виртуальные пользователи, вроде Всех, Редакторов приложений, Всех группных почтовых ящиков и др. Не имеют Email. 
        /// Нельзя ряботать через Админку, так как не имеют Email</summary>
        Virtual = 6,
        /// <summary>
        /// Hidden, Calendar and MeetingRoom take 7 to 9.
        /// </summary>
        Hidden = 7,
        Calendar = 8,
        MeetingRoom = 9,
        /// <summary> Manager; the next free number after MeetingRoom </summary>
        Manager = 10,

        /// <summary> Names of the same types used by files of another version (RoleController, RoleRemovableHelper, CustomersService). </summary>
        SuperAdmin = SuperUser,
        Superuser = SuperUser,
        /// <summary> The role every user of a customer holds (CustomersService collects it as "allRoleIds"). </summary>
        Default = All,

        /// <summary> System user role that may not be edited (RoleController of another version); a new value. </summary>
        SystemUser = 11,
        /// <summary> Special role that may not be edited (RoleController of another version); a new value. </summary>
        Special = 12,

        /// <summary> Names used by RoleService, AdminService, ProfileService and CustomersService (another version): the customer's
        /// all-users role (011 RoleRepository reads it as All), a customer's administrator, the global superadministrator. </summary>
        Customer = All,
        CustomerAdmin = Admin,
        Administrator = Admin,
        SuperAdministrator = SuperUser,
        GlobalSystemAdmin = SuperUser,
        /// <summary> A group role whose members are child users (UserQuotaService, RolesController); a new value. </summary>
        Group = 13,
        /// <summary> Access-group roles (a group holding one kind of right), emitted with Group as OIDC groups (OidcScopes of another version); new values. </summary>
        ReadAccess = 14,
        WriteAccess = 15,
        ExecuteAccess = 16,
        CreateAccess = 17,
        RenameAccess = 18,
        DeleteAccess = 19,
        /// <summary> The customer's role that every user holds without a relation row (005 RoleRepository; 011 reads it as All). </summary>
        Service = All,
        /// <summary> Organisational roles that can not be deleted (RolesController v2 of another version): a department, a space, a user's personal role; new values. </summary>
        Department = 20,
        Space = 21,
        Personal = 22,
        /// <summary> Role kinds a user import may assign (UserImportApiService of another version): roles made in the organisation
        /// (the ordinary User type), department roles, system roles. </summary>
        Custom = User,
        Domain = Department,
        System = SystemUser,
        /// <summary> Auditor role, hidden from an imported user's role list (UserImportApiService of another version); a new value. </summary>
        Auditor = 23,
        /// <summary> Contractor role (004 DocumentService/DirectoryService of another version); a new value. </summary>
        Contractor = 24,
        /// <summary> Role of the customer's My Documents folders (004 DocumentService/DirectoryService of another version); a new value. </summary>
        MyDocuments = 25

    }
}
