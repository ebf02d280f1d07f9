using System.Collections.Generic;
using Storage.Server.Dal.Users.Models;

namespace Storage.Server.Dal.Users;

/// <summary>
/// One record per process and document; Upsert overwrites a repeated pair.
/// </summary>
public interface IUserDataFileMigrationHistoryRepository
{
    /// <summary>
    /// errorCode 0 is the default; target and source ids are optional.
    /// </summary>
    void Upsert(long processId, long documentId, bool isSuccess, string errorMessage, int errorCode = 0,
        long? targetDocumentId = null, long? sourceDirectoryId = null);

    /// <summary>
    /// Returns every record of the process, whether it succeeded or failed.
    /// </summary>
    IEnumerable<UserDataFileMigrationHistoryModel> GetByProcessId(long processId);

    /// <summary>
    /// Id документов, успешно перенесённых в процессе миграции (основа Rollback).
    /// </summary>
    IEnumerable<long> GetSuccessfulDocumentIds(long processId);

    /// <summary>
    /// Количество записей по признаку успеха.
    /// </summary>
    int CountByProcessId(long processId, bool isSuccess);

    /// <summary>
    /// Id документов, подлежащих откату: успешно перенесённые и ещё не откаченные.
    /// </summary>
    IEnumerable<long> GetPendingRollbackDocumentIds(long processId);

    /// <summary>
    /// Помечает документ как откаченный.
    /// </summary>
    void SetRolledBack(long processId, long documentId);

    /// <summary>
    /// Текст и код ошибки процесса.
    /// </summary>
    (string errorMessage, int errorCode) GetError(long processId);

    /// <summary>
    /// Отчёт по записям процесса с пагинацией; onlyErrors — только записи с ошибками.
    /// </summary>
    IEnumerable<UserDataFileMigrationHistoryReportItem> GetReport(long processId, bool onlyErrors, int offset, int limit);

    /// <summary>
    /// Количество записей отчёта по условию onlyErrors.
    /// </summary>
    int CountReport(long processId, bool onlyErrors);

    /// <summary>
    /// Количество откаченных файлов процесса.
    /// </summary>
    int CountRolledBack(long processId);

    /// <summary>
    /// Суммарный размер откаченных файлов процесса, байт.
    /// </summary>
    long SumRolledBackBytes(long processId);
}
