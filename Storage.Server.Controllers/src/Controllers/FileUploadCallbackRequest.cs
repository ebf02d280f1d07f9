using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers;


/// <summary>
/// Callback запрос обновления документа
/// </summary>
public sealed class FileUploadCallbackRequest
{
    /// <summary>
    /// Статус
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// Ключ файла
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Ссылка на файл документа
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// История документа
    /// </summary>
    public FileUploadCallbackHistory History { get; set; }

}

/// <summary>
/// Request that links a file to a document, with an optional folder path and an option to return a
/// direct URL.
/// </summary>
public sealed class FileReferenceRequest
{
    /// <summary>
    /// Ссылка на файл документа
    /// </summary>
    public string Link { get; set; }

    /// <summary>
    /// Виртуальный путь к директории
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Прямой URL файла
    /// </summary>
    public bool DirectUrl { get; set; }

    /// <summary>
    /// Данные для связей между документом и файлом
    /// </summary>
    public FileReferenceData ReferenceData { get; set; }
}

/// <summary>
/// Identifies which document and which file the link joins.
/// </summary>
public sealed class FileReferenceData
{
    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public string InstanceId { get; set; }

    /// <summary>
    /// Ключ файла и имя пользователя
    /// </summary>
    public FileReferenceDataKey FileKey { get; set; }
}

/// <summary>
/// Holds the file name and the user address that together make up the file key.
/// </summary>
public sealed class FileReferenceDataKey
{
    /// <summary>
    /// Имя файла
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Адрес пользователя
    /// </summary>
    public string UserAddress { get; set; }
}

/// <summary>
/// Влючённое поле
/// </summary>
public sealed class FileUploadCallbackHistory
{
    /// <summary>
    /// Изменения
    /// </summary>
    public FileUploadCallbackChange[] Changes { get; set; }
}

/// <summary>
/// Изменения
/// </summary>
public sealed class FileUploadCallbackChange
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public FileUploadCallbackUser User { get; set; }
}

/// <summary>
/// Пользователь
/// </summary>
public sealed class FileUploadCallbackUser
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public string Id { get; set; }
}
