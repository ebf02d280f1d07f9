using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents;

/// <summary>
///     Запрос полезной нагрузки внешних сервисов c заполнением полей
/// </summary>
public sealed class GetPayloadRequest
{
    /// <summary>
    ///     Id записи
    /// </summary>
    public long? Id { get; set; }

    /// <summary>
    /// Директория файла
    /// </summary>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    /// Документ
    /// </summary>
    public DocumentInfo Document { get; set; }
    
    /// <summary>
    /// Данные ссылки для авторизации
    /// </summary>
    public LinkItem Link { get; set; }

    /// <summary>
    /// Авторизованный пользователь
    /// </summary>
    public User User { get; set; }
    
    /// <summary>
    /// Владелец файла
    /// </summary>
    public User Owner { get; set; }

    /// <summary>
    /// Данные для конструктора
    /// </summary>
    public LinkDataModel DataModel { get; set; }
    
    /// <summary>
    ///    Тип редактора
    /// </summary>
    public EditorType EditorType { get; set; }
    
    /// <summary>
    ///     IP адрес
    /// </summary>
    public string ClientIp { get; set; }

    /// <summary>
    /// Можно ли установить защиту для файла
    /// </summary>
    public bool? CanProtect { get; set; }
}
