/*
 * Kinds of outside service a health entry can describe; each member has an explicit number, so
 * adding or moving one never renumbers the others, and Unknown, being 0, is the default.
 */
namespace Storage.Server.Services.ServicesHealth.Entities
{
    public enum ServiceType
    {
        Unknown = 0,

        MailService = 1,

        DocumentServer = 2,

        MailModule = 3,

        ContactsModule = 4,

        DiskModule = 5,

        DrawModule = 6,

        CalendarModule = 7,

        ProjectsModule = 8,

        LdapServer = 9,

        PagesModule = 10,

        FormsModule = 11,
        /// <summary>
        /// Сайт (CheckHealthService проверяет его адрес); новое значение.
        /// </summary>
        SiteServer = 12,
    }
}
