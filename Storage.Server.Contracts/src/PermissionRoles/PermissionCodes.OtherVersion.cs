/*
 * Permission codes as string constants, grouped by area in nested static classes. Each value is
 * lowercase and dot-separated, going from area to subject to action, such as read, create, update,
 * delete or management. Because they are const, each referencing assembly compiles the literal
 * into itself, so a changed value only takes effect where callers are rebuilt.
 */
namespace Storage.Server.Contracts.PermissionRoles
{
    public static class PermissionCodes
    {
        /// <summary>
        /// Codes under "profile.". Every tail except password.management also appears under
        /// "users.", so the two sets differ only by their first segment.
        /// </summary>
        public static class Profile
        {
            public const string Read = "profile.read";
            public const string CredentialsManagement = "profile.credentials.management";
            public const string InfoManagement = "profile.info.management";
            public const string PositionsManagement = "profile.positions.management";
            public const string PasswordManagement = "profile.password.management";
            public const string SessionsManagement = "profile.sessions.management";
            public const string MailManagement = "profile.mail.management";
            public const string LocaleManagement = "profile.locale.management";
        }

        /// <summary>
        /// A class of its own, yet its single code shares the "settings." prefix with the Settings
        /// class, so a prefix match on "settings." covers both.
        /// </summary>
        public static class ClearFoldersSettings
        {
            public const string FoldersRetentionPeriodManagement = "settings.folders.retention.period.management";
        }

        /// <summary>
        /// Every code here has the form settings.&lt;subject&gt;.management; there is no read code.
        /// </summary>
        public static class Settings
        {
            public const string IntegrationsManagement = "settings.integrations.management";
            public const string SsoManagement = "settings.sso.management";
            public const string StorageManagement = "settings.storage.management";
            public const string AuditManagement = "settings.audit.management";
        }

        /// <summary>
        /// Codes under "users."; most subjects come as a read and management pair, such as
        /// users.quota.read and users.quota.management.
        /// </summary>
        public static class Users
        {
            public const string Read = "users.read";
            public const string Create = "users.create";
            public const string Update = "users.update";
            public const string Delete = "users.delete";
            public const string FilialRead = "users.filial.read";
            public const string FilialManagement = "users.filial.management";
            public const string CredentialsManagement = "users.credentials.management";
            public const string InfoManagement = "users.info.management";
            public const string StatusManagement = "users.status.management";
            public const string SecurityRead = "users.security.read";
            public const string SecurityManagement = "users.security.management";
            public const string PositionsRead = "users.positions.read";
            public const string PositionsManagement = "users.positions.management";
            /// <summary>
            /// Here two-word actions join their words with an underscore, as in send_message and
            /// approve_mail.
            /// </summary>
            public const string SendMessage = "users.send_message";
            public const string ApproveMail = "users.approve_mail";
            public const string RolesRead = "users.roles.read";
            public const string RolesManagement = "users.roles.management";
            public const string SessionsRead = "users.sessions.read";
            public const string SessionsManagement = "users.sessions.management";
            public const string MailRead = "users.mail.read";
            public const string MailManagement = "users.mail.management";
            public const string QuotaRead = "users.quota.read";
            public const string QuotaManagement = "users.quota.management";
            public const string LocaleRead = "users.locale.read";
            public const string LocaleManagement = "users.locale.management";
            /// <summary>
            /// Its value puts the action, transfer, last and writes the subject as the single word
            /// managediskdata.
            /// </summary>
            public const string ManageDiskDataTransfer = "users.managediskdata.transfer";
        }

        /// <summary>
        /// Role codes: the four CRUD actions, members update and permission role management.
        /// </summary>
        public static class Roles
        {
            public const string Read = "roles.read";
            public const string Create = "roles.create";
            public const string Update = "roles.update";
            public const string Delete = "roles.delete";
            public const string MembersUpdate = "roles.members.update";
            public const string PermissionRoleManagement = "roles.permission_role.management";
        }

        /// <summary>
        /// Codes under "permission_roles.". The underscore keeps that first segment whole when a
        /// value is split on ".".
        /// </summary>
        public static class PermissionRoles
        {
            public const string Read = "permission_roles.read";
            public const string Create = "permission_roles.create";
            public const string Update = "permission_roles.update";
            public const string Delete = "permission_roles.delete";
            public const string PermissionsManagement = "permission_roles.permissions.management";
        }

        /// <summary>
        /// Filial codes: the CRUD actions plus one management code per subject, with underscores in
        /// multi-word subjects such as mail_servers and invite_links.
        /// </summary>
        public static class Filials
        {
            public const string Read = "filials.read";
            public const string Create = "filials.create";
            public const string Delete = "filials.delete";
            public const string Update = "filials.update";
            public const string LdapManagement = "filials.ldap.management";
            public const string ModulesManagement = "filials.modules.management";
            public const string SecurityManagement = "filials.security.management";
            public const string MailServersManagement = "filials.mail_servers.management";
            public const string MailingManagement = "filials.mailing.management";
            public const string InviteLinksManagement = "filials.invite_links.management";
            public const string LocaleManagement = "filials.locale.management";
            public const string DiskManagement = "filials.disk.management";
            public const string RestrictionsManagement = "filials.restrictions.management";
        }

        /// <summary>
        /// Its single code ends in "disable" and carries no read or management action.
        /// </summary>
        public static class Disk
        {
            public const string MyDocumentsDisabled = "disk.my_documents.disable";
        }

        /// <summary>
        /// The statistics codes are read codes, except in the nested ExternalLinks class, whose
        /// Manage code ends in management.
        /// </summary>
        public static class Statistics
        {
            public const string ActivityRead = "statistics.activity.read";
            public const string DiskRead = "statistics.disk.read";
            public const string AuditRead = "statistics.audit.read";

            /// <summary>
            /// Nesting adds no segment: values start with statistics.externallinks, written as one
            /// word.
            /// </summary>
            public static class ExternalLinks
            {
                public const string Read = "statistics.externallinks.read";
                public const string Manage = "statistics.externallinks.management";
            }
        }
    }
}
