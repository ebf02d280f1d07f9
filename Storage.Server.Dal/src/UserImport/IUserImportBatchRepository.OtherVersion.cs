namespace Storage.Server.Dal.UserImport;

using System.Collections.Generic;

using Storage.Server.Contracts.Models;

/// <summary>
/// Пакетное добавление пользователей при импорте.
/// </summary>
public interface IUserImportBatchRepository
{
    /// <summary>
    /// Добавляет пользователей одним пакетом.
    /// </summary>
    /// <param name="users">Подготовленные сущности пользователей.</param>
    /// <param name="quotaId">Ид. квоты для всех добавляемых пользователей.</param>
    /// <param name="showFolderStructure">Значение настройки «Показать структуру папок с файлами и документами в веб-версии» для всех (null — без изменений).</param>
    /// <param name="timeZoneId">Часовой пояс для всех (null — без записи).</param>
    /// <returns>Коллекция добавленных пользователей.</returns>
    IReadOnlyCollection<User> AddUsers( IReadOnlyCollection<User> users, long quotaId, bool? showFolderStructure, long? timeZoneId );
}
