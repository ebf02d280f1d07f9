using Storage.Server.Contracts;
using DateTime = System.DateTime;

namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Действие пользователя
/// </summary>
public sealed class UserActionData
{
    /// <summary>
    /// Id действия
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Email пользователя
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Логин пользователя
    /// </summary>
    public string Login { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Дата действия
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Тип действия
    /// </summary>
    public UserActionType Type { get; set; }

    /// <summary>
    /// Наименование типа действия
    /// </summary>
    public string TypeName { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Id сущности
    /// </summary>
    public long? EntityId { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Данные действия в JSON
    /// </summary>
    public string Json { get; set; }

    /// <summary>
    /// Объект действия
    /// </summary>
    public object Obj { get; set; }

    /// <summary>
    /// Хэш
    /// </summary>
    public string Hash { get; set; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Код типа действия
    /// </summary>
    public string TypeCode { get; set; }

    /// <summary>
    /// Система
    /// </summary>
    public string System { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Уровень
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Признак дополнительного действия
    /// </summary>
    public bool IsAdditional { get; set; }

    /// <summary>
    /// Возвращает копию действия
    /// </summary>
    public UserActionData Clone()
    {
        // This is a shallow copy. Obj is the same object reference in both instances, so changing
        // its contents through the clone also changes the original. All other members are value
        // types or immutable strings.
        return new UserActionData
        {
            Id = Id,
            UserId = UserId,
            Email = Email,
            Login = Login,
            Name = Name,
            Date = Date,
            Type = Type,
            TypeName = TypeName,
            EntityType = EntityType,
            EntityId = EntityId,
            Description = Description,
            Json = Json,
            Obj = Obj,
            Hash = Hash,
            UserName = UserName,
            TypeCode = TypeCode,
            System = this.System,
            CustomerId = CustomerId,
            Level = Level,
            IsAdditional = IsAdditional
        };
    }
}
