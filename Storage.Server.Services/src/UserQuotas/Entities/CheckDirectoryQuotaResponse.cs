using Storage.Server.Contracts;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Ответ проверки действий над директорией в квоте
/// </summary>
public sealed class CheckDirectoryQuotaResponse
{
    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes? EntityType { get; set; }

    /// <summary>
    /// Название библиотеки/проекта, по которому сработала квота
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Признак успешного ответа
    /// </summary>
    /// <remarks>
    /// Указывает на возможность/невозможность действия
    /// </remarks>
    public bool Success { get; set; }

    /// <summary>
    /// Сообщение об успехе/провале
    /// </summary>
    public string Message { get; set; }
}
