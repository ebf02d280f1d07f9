namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary> Типы пользователя </summary>
    public enum UserType
    {
        /// <summary> Контакт </summary>
        Contact = 0,

        /// <summary> Пользователь </summary>
        User = 1,

        /// <summary> Частный пользователь </summary>
        PrivateUser = 2,

        /// <summary> Защищенный пользователь </summary>
        Protected = 4,

        /// <summary>Импорт из пользователя</summary>
        ImportFromUser = 10,

        /// <summary> Тестовый </summary>
        TestUser = 11,

        /// <summary>LDAP Пользователь</summary>
        LDAP = 20,
        /// <summary>
        /// The numbers are explicit and not contiguous, for example 2, 4, 10, 11, 20. Keep them
        /// fixed when adding members.
        /// </summary>
        SSO = 21,
        MPP = 22,
        /// <summary> Type not known (UserService of another version builds contacts with it); a new value </summary>
        Undefined = -1,
        /// <summary> Bot account, always mapped short (UserService of another version); a new value </summary>
        Robot = 30,
        /// <summary> User of another account, shown with limited data (UserService of another version); a new value </summary>
        External = 31,
        /// <summary> Group contact, without personal name or phones (UserExtensions of another version); a new value </summary>
        Group = 32,
        /// <summary> Chat user registered for a device (RegistrationManager of another version); a new value </summary>
        Device = 33,
        /// <summary> Contact made from a discipline template, never merged into a user's contact (ChatUserManager of another version); a new value </summary>
        DisciplineTemplate = 34,
        /// <summary> Name of LDAP used by files of another version (UserInfoController) </summary>
        LdapUser = LDAP,
        /// <summary> Names used by UserProfileService of another version: an LDAP user (LDAP) and a user of the program's own (User) </summary>
        Ldap = LDAP,
        Native = User,
        /// <summary> A user of the program's own, as UserImportApiService of another version names it: the same as User </summary>
        Local = User,
        /// <summary> A person's contact, as another version's 009 ImportContactMessageHandler names the contacts it makes: the same as Contact </summary>
        Person = Contact,
        /// <summary> Test contact, the one kind that 009 InviteContactsMessageHandler of another version e-mails: the same as TestUser </summary>
        Rennovex = TestUser
    }
}
