namespace Storage.Server.Dal.Federation;

/// <summary>
/// Действие, записываемое в журнал изменений федерации.
/// </summary>
public enum FederationChangeAction : short
{
    /// <summary>Создание сущности</summary>
    Create = 1,
    /// <summary>Обновление сущности</summary>
    Update = 2,
    /// <summary>Логическое удаление</summary>
    Delete = 3,
    /// <summary>Перенос сущности</summary>
    Move = 4,
    /// <summary>Блокировка</summary>
    Block = 5,
    /// <summary>Разблокировка</summary>
    Unblock = 6,
    /// <summary>Добавление участника</summary>
    MembershipAdd = 7,
    /// <summary>Удаление участника</summary>
    MembershipRemove = 8,
    /// <summary>Выдача права роли</summary>
    AclGrant = 9,
    /// <summary>Отзыв права роли</summary>
    AclRevoke = 10,
    /// <summary>Отзыв ключа пользователя</summary>
    KeyRevoke = 11,
    /// <summary>Изменение набора ролей пользователя</summary>
    RoleChange = 12,
    /// <summary>Изменение настроек безопасности пользователя (FederationChangeNotifier.UserSecurityChanged)</summary>
    SecurityChange = 13,
    /// <summary>Сохранение новой сущности: то же, что Create (FederationChangeNotifier)</summary>
    Save = Create,
    /// <summary>Первичная выгрузка сущности: то же, что Create (FederationOutbox backfill)</summary>
    Insert = Create
}
