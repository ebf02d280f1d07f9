using System;

namespace Storage.Server.Dal.UserImport;

/// <summary>
/// Репозиторий журнала операций импорта.
/// </summary>
public interface IUserImportOperationRepository
{
    /// <summary>
    /// Возвращает ранее записанную операцию или null, если её ещё не было.
    /// </summary>
    UserImportOperation Get(string importId, DateTime utcNow);

    /// <summary>
    /// Проверяет, истёк ли срок операции с указанным ключом.
    /// </summary>
    bool IsExpired(string importId, DateTime utcNow);

    /// <summary>
    /// Чанк-компакция: удаляет до batchSize истёкших записей, возвращает количество удалённых.
    /// </summary>
    int CompactExpired(DateTime utcNow, int batchSize);

    /// <summary>
    /// Фиксирует операцию в журнале.
    /// </summary>
    void Add(UserImportOperation operation);
}
