using System.Collections.Generic;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Получение новое разделение
/// </summary>
public sealed class EntityShareUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Список получивших разделение ролей
    /// </summary>
    public List<UserActionEntity>? Roles { get; set; }

    /// <summary>
    /// Список получивших разделение пользователей
    /// </summary>
    public List<UserActionEntity>? Users { get; set; }

    /// <summary>
    /// Разделяемый аспект (папка/документ/календарь/событие и т.д.)
    /// </summary>
    public List<UserActionEntity>? Entities { get; set; }
}
