/*
 * Shapes returned by the profile user listing. ProfileUser describes one user with names, contact
 * data, roles, positions, quota, customer and mail addresses grouped by server.
 * ProfileUsersResponse wraps one page of them with the paging values and the total count.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Services.Impl.Profiles
{
    /// <summary>
    /// Пользователь.
    /// </summary>
    public class ProfileUser
    {
        /// <summary>
        /// Same id used for avatar links and for the position and email lookups.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// ФИО
        /// </summary>
        public string Name { get; set; }

        public string Surname { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string Email { get; set; }

        public DateTime? BirthDate { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// Подразделение. Old.
        /// </summary>
        [Obsolete("Old")]
        public CatalogValue Department { get; set; }

        public UserType Type { get; set; }

        /// <summary>
        /// Должность.
        /// </summary>
        public string Position { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Аватар.
        /// </summary>
        public string Avatar { get; set; }
        
        /// <summary>
        /// Статус пользователя.
        /// </summary>
        [Obsolete("Maybe not used by UI")]
        public UserStatus UserStatus { get; set; }
        
        /// <summary>
        /// Статус пользователя: Доступен, Недоступен.
        /// </summary>
        public UserStatus Status { get; set; }
        
        /// <summary>
        /// Роли пользователя.
        /// </summary>
        public List<RoleType> RoleTypes { get; set; }
        
        /// <summary>
        /// Роли пользователя.
        /// </summary>
        public List<CatalogValue> Roles { get; set; }

        /// <summary>
        /// Город.
        /// </summary>
        public CatalogValue City { get; set; }

        [Obsolete("Not used")]
        public string NewPassword { get; set; }

        [Obsolete("Not used")]
        public string OldPassword { get; set; }

        public string Profile { get; set; }

        /// <summary>
        /// Left null when the user has no positions.
        /// </summary>
        public List<PositionInfoModel> Positions { get; set; }

        /// <summary>
        /// ProfileService always sets this to an empty string.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Дата создания.
        /// </summary>
        public DateTime DateOfCreate { get; set; }

        /// <summary>
        /// Дата последнего действия.
        /// </summary>
        public DateTime? LastVisitDate { get; set; }

        /// <summary>
        /// Size and used amount are 0 when the stored values are missing.
        /// </summary>
        public StorageQuotaModel DataStorageQuota { get; set; }

        public CatalogValue Customer { get; set; }

        public bool IsConfirmed { get; set; }

        /// <summary>
        /// Null when no emails were found for the user.
        /// </summary>
        public List<EmailServerContainer> PostClientEmails { get; set; }
    }

    /// <summary>
    /// Addresses of one mail server; Server is null for addresses without a named server.
    /// </summary>
    public sealed class EmailServerContainer
    {
        public string Server { get; set; }

        public List<string> Emails { get; set; }
    }

    public sealed class ProfileUsersResponse
    {
        /// <summary>
        /// Number of all matching users, not only those on this page.
        /// </summary>
        public int TotalCount { get; set; }

        public int Offset { get; set; }

        /// <summary>
        /// Echoes the requested page size after it is capped at 200.
        /// </summary>
        public int Count { get; set; }

        public List<ProfileUser> Users { get; set; }
    }
}
