using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.FileGroups.Entities;

/// <summary>
/// Запрос проверки названия файла
/// </summary>
public sealed class ValidateFileNameRequest
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Айди директории
    /// </summary>
    /// <remarks>
    /// Не обязательный параметр, заменяет <see cref="Directory"/>
    /// Если нужно проверить в корне, то должно передаваться null
    /// </remarks>
    public long? DirectoryId { get; set; }

    /// <summary>
    /// Директория
    /// </summary>
    /// <remarks>
    /// Не обязательный параметр, заменяет <see cref="DirectoryId"/>
    /// </remarks>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    /// Название файла
    /// </summary>
    public string FileName { get; set; }
}
