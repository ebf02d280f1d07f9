using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.UserImport;

/// <summary>
/// Батч-вставка пользователей, созданных импортом.
/// </summary>
public interface IUserImportBatchRepository
{
    /// <summary>
    /// Создаёт пользователей батчом. Квота назначается всем новым пользователям батча.
    /// </summary>
    IReadOnlyCollection<User> AddUsers(
        IReadOnlyCollection<User> users,
        long quotaId,
        bool? showFolderStructure,
        long? timeZoneId);
}
