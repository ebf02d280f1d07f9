namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Сведения о типе действия пользователя
/// </summary>
public sealed class UserActionTypeInfo
{
    /// <summary>
    /// Id типа
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Код типа действия
    /// </summary>
    public string TypeCode { get; set; }

    /// <summary>
    /// Система
    /// </summary>
    public string System { get; set; }

    /// <summary>
    /// Культура
    /// </summary>
    public string Culture { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Уровень
    /// </summary>
    public int Level { get; set; }
}
