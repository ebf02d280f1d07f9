/*
 * Holds the permission code strings, grouped by area in nested static classes. Each code is a
 * dot-separated lower-case string of area, optional sub-area and action, where the action is
 * mostly read, create, update, delete or management. Because each member is a const, its value is
 * copied into the assemblies that use it at compile time, so a changed value reaches them only
 * once they are rebuilt.
 */
namespace Storage.Server.Contracts.PermissionRoles
{
    public static class PermissionCodes
    {
        public static class ClearFoldersSettings
        {
            /// <summary>
            /// Each $-prefixed literal here has no placeholders, so it is an ordinary constant
            /// string; a const interpolated string needs C# 10 or later.
            /// </summary>
            public const string FoldersRetentionPeriodManagement = $"settings.folders.retention.period.management";
        }
        public static class Disk
        {
            /// <summary>
            /// Ends in disable rather than read or management, so a check on those suffixes will
            /// not match it.
            /// </summary>
            public const string MyDocumentsDisabled = $"disk.my_documents.disable";
        }
        public static class FileGroups
        {
            public const string Read = $"file_groups.read";
            public const string Management = $"file_groups.management";
        }
        /// <summary>
        /// Filials codes: the four CRUD actions first, then per-area codes of the form
        /// filials.area.management.
        /// </summary>
        public static class Filials
        {
            public const string Read = $"filials.read";
            public const string Create = $"filials.create";
            public const string Delete = $"filials.delete";
            public const string Update = $"filials.update";
            public const string LdapManagement = $"filials.ldap.management";
            public const string ModulesManagement = $"filials.modules.management";
            public const string SecurityManagement = $"filials.security.management";
            public const string MailServersManagement = $"filials.mail_servers.management";
            public const string MailingManagement = $"filials.mailing.management";
            public const string InviteLinksManagement = $"filials.invite_links.management";
            public const string LocaleManagement = $"filials.locale.management";
            public const string DiskManagement = $"filials.disk.management";
            public const string RestrictionsManagement = $"filials.restrictions.management";
            public const string FederationManagement = $"filials.federation.management";
        }
        /// <summary>
        /// Prefix permission_roles, distinct from the roles prefix of the Roles class.
        /// </summary>
        public static class PermissionRoles
        {
            public const string Read = $"permission_roles.read";
            public const string Create = $"permission_roles.create";
            public const string Update = $"permission_roles.update";
            public const string Delete = $"permission_roles.delete";
            public const string PermissionsManagement = $"permission_roles.permissions.management";
        }
        /// <summary>
        /// Same sub-areas as several Users codes (credentials, info, positions, sessions, mail,
        /// locale) but under the profile prefix, so the two sets never share a string.
        /// </summary>
        public static class Profile
        {
            public const string Read = $"profile.read";
            public const string CredentialsManagement = $"profile.credentials.management";
            public const string InfoManagement = $"profile.info.management";
            public const string PositionsManagement = $"profile.positions.management";
            public const string PasswordManagement = $"profile.password.management";
            public const string SessionsManagement = $"profile.sessions.management";
            public const string MailManagement = $"profile.mail.management";
            public const string LocaleManagement = $"profile.locale.management";
        }
        public static class Roles
        {
            public const string Read = $"roles.read";
            public const string Create = $"roles.create";
            public const string Update = $"roles.update";
            public const string Delete = $"roles.delete";
            public const string MembersUpdate = $"roles.members.update";
            /// <summary>
            /// Uses the singular permission_role segment, unlike the plural permission_roles
            /// prefix, so it differs from PermissionRoles.PermissionsManagement.
            /// </summary>
            public const string PermissionRoleManagement = $"roles.permission_role.management";
        }
        /// <summary>
        /// Shares the settings prefix with ClearFoldersSettings.FoldersRetentionPeriodManagement,
        /// which sits in its own class.
        /// </summary>
        public static class Settings
        {
            public const string IntegrationsManagement = $"settings.integrations.management";
            public const string SsoManagement = $"settings.sso.management";
            public const string StorageManagement = $"settings.storage.management";
            public const string AuditManagement = $"settings.audit.management";
            public const string OAuthManagement = $"settings.oauth.management";
        }

        public static class Statistics
        {
            /// <summary>
            /// Statistics codes end in read, apart from ExternalLinks.Manage.
            /// </summary>
            public const string ActivityRead = $"statistics.activity.read";
            public const string DiskRead = $"statistics.disk.read";
            public const string AuditRead = $"statistics.audit.read";
            /// <summary>
            /// These literals lack the $ prefix, which changes nothing in the value. Manage maps to
            /// management, and externallinks has no underscore, unlike mail_servers or
            /// send_message.
            /// </summary>
            public static class ExternalLinks
            {
                public const string Read = "statistics.externallinks.read";
                public const string Manage = "statistics.externallinks.management";
            }
        }

        /// <summary>
        /// Most sub-areas come as a read and management pair, e.g. users.quota.read and
        /// users.quota.management. Credentials, info and status have a management code only.
        /// </summary>
        public static class Users
        {
            public const string Read = $"users.read";
            public const string Create = $"users.create";
            public const string Update = $"users.update";
            public const string Delete = $"users.delete";
            public const string FilialRead = $"users.filial.read";
            public const string FilialManagement = $"users.filial.management";
            public const string CredentialsManagement = $"users.credentials.management";
            public const string InfoManagement = $"users.info.management";
            public const string StatusManagement = $"users.status.management";
            public const string SecurityRead = $"users.security.read";
            public const string SecurityManagement = $"users.security.management";
            public const string PositionsRead = $"users.positions.read";
            public const string PositionsManagement = $"users.positions.management";
            /// <summary>
            /// SendMessage and ApproveMail have no separate action segment after the area.
            /// </summary>
            public const string SendMessage = $"users.send_message";
            public const string ApproveMail = $"users.approve_mail";
            public const string RolesRead = $"users.roles.read";
            public const string RolesManagement = $"users.roles.management";
            public const string SessionsRead = $"users.sessions.read";
            public const string SessionsManagement = $"users.sessions.management";
            public const string MailRead = $"users.mail.read";
            public const string MailManagement = $"users.mail.management";
            public const string QuotaRead = $"users.quota.read";
            public const string QuotaManagement = $"users.quota.management";
            public const string LocaleRead = $"users.locale.read";
            public const string LocaleManagement = $"users.locale.management";
            /// <summary>
            /// The member name puts Manage first, while the value ends in transfer after a
            /// managediskdata segment written without separators.
            /// </summary>
            public const string ManageDiskDataTransfer = $"users.managediskdata.transfer";
        }
    }
}
