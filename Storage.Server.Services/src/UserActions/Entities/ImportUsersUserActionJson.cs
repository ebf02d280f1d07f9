using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Storage.Server.Contracts.UserImport;

namespace Storage.Server.Services.UserActions.Entities;

/// <inheritdoc />
/// <summary>
/// Сводка импорта пользователей для вывода в список действий
/// </summary>
public sealed class ImportUsersUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Сколько пользователей создано
    /// </summary>
    public int CreatedCount { get; set; }

    /// <summary>
    /// Режим обработки
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportMode Mode { get; set; }
}
