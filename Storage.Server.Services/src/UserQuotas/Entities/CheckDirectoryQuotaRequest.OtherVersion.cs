using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Запрос проверки действий над директорией в квоте
/// </summary>
public sealed class CheckDirectoryQuotaRequest
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Директория
    /// </summary>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    /// Размера для добавления/перемещения
    /// </summary>
    public long Size { get; set; }
}
