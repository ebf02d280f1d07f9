namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Статус обработки значения фильтра по названию документа
/// </summary>
public enum DocumentNameMaskStatus
{
    /// <summary>
    /// Значение не учитывается при поиске
    /// </summary>
    Ignored,

    /// <summary>
    /// Маска корректна, и можно выполнить её по заполненным символам
    /// </summary>
    Valid,

    /// <summary>
    /// Маска некорректна, выдаётся сообщение пользователю
    /// </summary>
    Invalid
}
