using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Contracts.Models;

/// <summary> Пользователь </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Совместимость")]
[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Используется в других сервисах")]
public sealed class User
{
    /// <summary> Идентификатор </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор заказчика </summary>
    public int CustomerId { get; set; }

    /// <summary> Контакт </summary>
    public long? ContactId { get; set; }

    /// <summary> С сервера </summary>
    public long? HomeServerId { get; set; }

    /// <summary> Имя </summary>
    public string? Login { get; set; }

    /// <summary> Пароль </summary>
    public string? PasswordHash { get; set; }

    /// <summary> ФИО </summary>
    public string? Name { get; set; }

    /// <summary> Email </summary>
    public string? Email { get; set; }

    /// <summary> Тип </summary>
    public UserType Type { get; set; }

    /// <summary> JID пользователя </summary>
    public string? Jid { get; set; }

    /// <summary> Статус </summary>
    public UserStatus Status { get; set; }

    /// <summary> Роли </summary>
    public List<Role>? Roles { get; set; }

    /// <summary> Контакт </summary>
    public Contact? Contact { get; set; }

    /// <summary> Дата создания </summary>
    public DateTime DateOfCreate { get; set; }

    /// <summary> Дата изменения </summary>
    public DateTime Modified { get; set; }

    /// <summary>
    /// Тип пола
    /// </summary>
    public Gender Gender { get; set; }

    /// <summary> Идентификатор фотографии </summary>
    public long? PhotoId { get; set; }

    /// <summary>
    /// Получает признак "Пользователь является администратором"
    /// </summary>
    /// <param name="customerId">Идентификатор заказчика</param>
    [Obsolete("Не учитывает доступ по иерархии при использовании customerId")]
    public bool IsAdmin(int? customerId = default)
    {
        // A super user is admin for any customer, so this check comes before the customer
        // comparison; moving it below would deny super users access to other customers.
        if (Roles.FastAny() && Roles!.Any(x => x.Type == RoleType.SuperUser)) return true;

        // A customerId that differs from the user's own rejects plain admins; a null customerId
        // skips the comparison and checks only the roles.
        if (customerId != null && customerId != CustomerId) return false;

        // FastAny guards against a null or empty Roles list, so a user without roles is never an
        // admin; the null-forgiving operator relies on that check.
        if (Roles.FastAny() && Roles!.Any(x => x.Type == RoleType.Admin)) return true;

        return false;
    }

    /// <summary> Имеется аватар </summary>
    public bool HasAvatar => PhotoId is not null;

    /// <summary> Пользователь не может войти в систему </summary>
    public bool IsAccessBlocked =>
        Status is
            UserStatus.Unconfirmed or
            UserStatus.Blocked or
            UserStatus.Deleted;

    /// <summary> Является ли супер админом </summary>
    public bool IsSuperAdmin()
    {
        // Same rule as the first step of IsAdmin but without a customer check: only a SuperUser
        // role counts, and null or empty Roles gives false.
        if (Roles.FastAny() && Roles!.Any(x => x.Type == RoleType.SuperUser)) return true;

        return false;
    }

    /// <summary>Контекст запроса API, для которого получена эта информация о пользователе</summary>
    /// <remarks>Может быть null</remarks>
    public ApiContext? ApiContext { get; set; }

    /// <summary> Культура пользователя </summary>
    public string? Culture { get; set; }
}
